/*
 * Picks, for one client request, the first client update whose brand, JRE and updater needs can be
 * met, then decides which brand and JRE updates to report alongside it. Each candidate runs
 * through CheckBrand, CheckJre and CheckUpdater in turn on a ValidItem. A failed check returns an
 * InvalidItem, which clears the candidate and turns the remaining checks into no-ops. The chosen
 * brand, JRE and updater items live in the finder's fields, so a brand or JRE found for one
 * candidate is reused by the next while still compatible. Compatibility rules come from the
 * verification predicates, and each rejection is reported to the info consumer.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using NLog;
using Resources = Garmevan.StoragePlatform.Common.Properties.Resources;

namespace Garmevan.StoragePlatform.Common.BackupClient.Update;

internal class ValidClientUpdateFinder {

    /// <summary>
    /// ClientUpdate stays null when no candidate passes; BrandUpdate and JreUpdate are resolved
    /// separately and can be set either way.
    /// </summary>
    internal class FindLatestForRequestResult{

        internal class ClientResult{
            internal ClientUpdates.Item Client { get; set; }
            internal UpdaterUpdates.Item Updater { get; set; }
        }

        internal ClientResult ClientUpdate { get; set; }
        internal BrandUpdates.Item BrandUpdate { get; set; }
        internal JreUpdates.Item JreUpdate { get; set; }
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    private readonly IUpdateInfoConsumer infoBridge;
    private readonly IAllUpdates allUpdates;
    private readonly IUpdateVerificationPredicates verificationPredicates;
    /// <summary>
    /// These fields are written by the checks and are not reset when FindLatestForRequest starts,
    /// so values from one call carry over to the next.
    /// </summary>
    private BrandUpdates.Item brandUpdateItem;
    private ClientUpdates.Item clientUpdateItem;
    private JreUpdates.Item jreUpdateItem;
    private UpdaterUpdates.Item updaterUpdateItem;

    internal ValidClientUpdateFinder(IUpdateInfoConsumer infoBridge, IAllUpdates allUpdates, IUpdateVerificationPredicates verificationPredicates){
        this.infoBridge          = infoBridge;
        this.allUpdates          = allUpdates;
        this.verificationPredicates = verificationPredicates;
    }

    private bool JreUpdateOlderThanLegacyClientUpdate() => verificationPredicates.JreUpdateOlderThanLegacyClientUpdate(jreUpdateItem, clientUpdateItem);

    private bool BrandUpdateCompatibleWithClientUpdate(BrandUpdates.Item brandUpdate) => verificationPredicates.IsCompatible(brandUpdate, clientUpdateItem);

    private void AddInfo(IClientRequest clientRequest, UpdateInfoConsumerMessage message) => infoBridge.AddMessage(clientUpdateItem, clientRequest, message);

    internal interface IItem {
        IItem CheckBrand();
        IItem CheckJre();
        IItem CheckUpdater();
    }

    /// <summary>
    /// Creating one clears clientUpdateItem, which is how ClientUpdateIsApplicable learns that a
    /// check failed.
    /// </summary>
    private class InvalidItem : IItem {

        internal InvalidItem(ValidClientUpdateFinder state) => state.clientUpdateItem = null;

        public IItem CheckBrand() => this;

        public IItem CheckJre() => this;

        public IItem CheckUpdater() => this;

    }

    private class ValidItem : IItem {
        private readonly IClientRequest      request;
        private readonly ValidClientUpdateFinder finder;

        internal ValidItem(IClientRequest request, ValidClientUpdateFinder finder){
            this.request    = request;
            this.finder = finder;
        }

        /// <summary>
        /// Keeps the current brand if it fits this candidate; otherwise takes the first brand
        /// update that the request supports and the candidate accepts. Finding none rejects the
        /// candidate only when the requested brand is also incompatible; otherwise the chain
        /// continues with no brand update.
        /// </summary>
        public IItem CheckBrand(){
            if(finder.brandUpdateItem != null && finder.BrandUpdateCompatibleWithClientUpdate()){
                return this;
            }

            finder.brandUpdateItem = finder.allUpdates.BrandUpdates.FirstOrDefault(brandUpdate => finder.BrandIdEditionSupportedByRequest(request, brandUpdate) && finder.BrandUpdateCompatibleWithClientUpdate(brandUpdate));
            if(finder.brandUpdateItem == null){
                logger.Warn(Resources.Brand_update_for_0__brand__1__compatibility__2__not_available_for_client_update_v__3___protocol_version__4__,
                            request.Type,
                            request.Brand,
                            finder.clientUpdateItem.BrandCompatibility,
                            finder.clientUpdateItem.Version,
                            finder.clientUpdateItem.ProtocolVersion);

                if(!finder.RequestedBrandIsCompatibleWithClientUpdate(request)){
                    finder.AddInfo(request, UpdateInfoConsumerMessage.BrandNotAvailableForClientUpdate);
                    return new InvalidItem(finder);
                }
            }

            return this;
        }

        /// <summary>
        /// The current JRE is reused only if it fits this candidate and passes
        /// JreUpdateOlderThanLegacyClientUpdate. A fresh search checks OS, bitness and
        /// compatibility but not that predicate, so the check after it can still reject the
        /// candidate.
        /// </summary>
        public IItem CheckJre(){
            if(finder.jreUpdateItem != null && finder.JreUpdateIsCompatibleWithClientUpdate() && !finder.JreUpdateOlderThanLegacyClientUpdate()){
                return this;
            }

            finder.jreUpdateItem = finder.allUpdates.JreUpdates.FirstOrDefault(jreUpdate => finder.JreOsBitnessSupportedByRequest(request, jreUpdate) && finder.JreUpdateIsCompatibleWithClientUpdate(jreUpdate));
            if(finder.jreUpdateItem == null){
                logger.Warn(Resources.No_compatible_JRE_available_for__0__client_version__1__on_os_arch__2__3__with_java_compatibility__4__,
                            finder.clientUpdateItem.Edition,
                            finder.clientUpdateItem.Version,
                            finder.clientUpdateItem.OperatingSystem,
                            request.JVM.OSArchitecture,
                            finder.clientUpdateItem.JreCompatibility);
                finder.AddInfo(request, UpdateInfoConsumerMessage.JreNotAvailableForClientUpdate);
                return new InvalidItem(finder);
            }

            if(finder.JreUpdateOlderThanLegacyClientUpdate()){
                logger.Debug(Resources.Client_update_v_0__requires_minimum_JRE_version__1___but_no_JRE_was_found_, finder.clientUpdateItem.Version, finder.clientUpdateItem.LegacyJavaDependency);
                finder.AddInfo(request, UpdateInfoConsumerMessage.JreNotAvailableForClientUpdate);
                return new InvalidItem(finder);
            }

            return this;
        }

        public IItem CheckUpdater(){
            // Matching uses exact Version equality with the client update and ignores protocol;
            // 1.2 does not equal 1.2.0, because their build components differ.
            finder.updaterUpdateItem = finder.allUpdates.UpdaterUpdates.FirstOrDefault(update => update.Version.Equals(finder.clientUpdateItem.Version));
            if(finder.updaterUpdateItem == null){
                // The path is built only for the log message.
                string path = UpdaterUpdates.FullPathForClientVersion(finder.clientUpdateItem.Version, finder.clientUpdateItem.ProtocolVersion);
                logger.Warn(Resources.Could_not_load_updater__0__, path);
                finder.AddInfo(request, UpdateInfoConsumerMessage.UpdaterNotAvailableForClientUpdate);
                return new InvalidItem(finder);
            }

            return this;
        }

    }

    private IItem ForItem(IClientRequest request, ClientUpdates.Item item){
        // Must be set before the checks run, since every check reads the candidate from this
        // field.
        clientUpdateItem = item;
        return new ValidItem(request, this);
    }

    /// <summary>
    /// updaterUpdateItem can be left over from an earlier candidate or call when a brand or JRE
    /// check failed before CheckUpdater ran, so a null clientUpdateItem is what marks the failure.
    /// </summary>
    private bool ClientUpdateIsApplicable() => updaterUpdateItem != null && clientUpdateItem != null;

    public FindLatestForRequestResult FindLatestForRequest(IClientRequest request){
        FindLatestForRequestResult.ClientResult clientUpdateResult = null;
        // The first candidate, in the order of ClientUpdates, that passes all three checks wins,
        // and later ones are not examined.
        foreach(ClientUpdates.Item client in allUpdates.ClientUpdates){
            ForItem(request, client).CheckBrand().CheckJre().CheckUpdater();
            if(ClientUpdateIsApplicable()){
                clientUpdateResult = new FindLatestForRequestResult.ClientResult{ Client          = clientUpdateItem,
                                                                                  Updater       = updaterUpdateItem };
                break;
            }
        }

        // These run whether or not a client update was found, using whatever brand and JRE the
        // last examined candidate left in the fields.
        BrandUpdates.Item brandUpdate = ResolveBrandFromClientAndRequest(request);
        JreUpdates.Item jreUpdate     = ResolveJreFromClientAndRequest(request);

        return new FindLatestForRequestResult{ ClientUpdate = clientUpdateResult,
                                               BrandUpdate  = brandUpdate,
                                               JreUpdate    = jreUpdate };
    }

    private bool RequestedBrandIsCompatibleWithClientUpdate(IClientRequest request) => verificationPredicates.RequestedBrandIsCompatible(clientUpdateItem);

    /// <summary>
    ///     If there is a client update and the requested jre is not compatible, keep the latest jre update.
    ///     Otherwise the jre update is kept only if the requested jre is compatible and the update is newer than the request.
    /// </summary>
    private JreUpdates.Item ResolveJreFromClientAndRequest(IClientRequest request){
        // When no check chose a JRE, nothing is reported.
        if(jreUpdateItem == null){
            return null;
        }

        // For example, with a client update found and the requested JRE compatible but the update
        // not newer than the request, null is returned.
        bool isRequestedJreCompatible = verificationPredicates.RequestedJreIsCompatible(jreUpdateItem);
        if(clientUpdateItem != null && !isRequestedJreCompatible){
            return jreUpdateItem;
        }

        return isRequestedJreCompatible && verificationPredicates.UpdateNewerThanRequest(jreUpdateItem)
                   ? jreUpdateItem
                   : null;
    }

    private bool JreUpdateIsCompatibleWithClientUpdate() => verificationPredicates.IsCompatible(jreUpdateItem, clientUpdateItem);

    private bool JreUpdateIsCompatibleWithClientUpdate(JreUpdates.Item updateItem) => verificationPredicates.IsCompatible(updateItem, clientUpdateItem);

    private bool BrandUpdateCompatibleWithClientUpdate() => verificationPredicates.IsCompatible(brandUpdateItem, clientUpdateItem);

    /// <summary>
    ///     If there is a client update and the requested brand is not compatible, keep the latest brand update.
    ///     Otherwise the brand update is kept only if the requested brand is compatible and the update is newer than the request.
    /// </summary>
    private BrandUpdates.Item ResolveBrandFromClientAndRequest(IClientRequest request){
        // With no client update and an incompatible requested brand, the result is null even
        // though a brand update was chosen.
        if(brandUpdateItem == null){
            return null;
        }

        bool isRequestedBrandCompatible = verificationPredicates.RequestedBrandIsCompatible(brandUpdateItem);
        if(clientUpdateItem != null && !isRequestedBrandCompatible){
            return brandUpdateItem;
        }

        return isRequestedBrandCompatible && verificationPredicates.UpdateNewerThanRequest(brandUpdateItem)
                   ? brandUpdateItem
                   : null;
    }

    private bool BrandIdEditionSupportedByRequest(IClientRequest request, BrandUpdates.Item filteredItem) => verificationPredicates.BrandIdEditionSupportedByRequest(filteredItem);

    private bool JreOsBitnessSupportedByRequest(IClientRequest clientRequest, JreUpdates.Item jreUpdate) => verificationPredicates.JreOsArchBitnessSupportedByRequest(jreUpdate);

}
