using System.Xml.Serialization;

namespace Garmevan.ClientDeployment
{
    /// <summary>
    /// The settings of a custom client installer, written as Settings.xml for the deployment tool
    /// (DeploymentCmd.exe) and read from the body of POST /api/deploy/msi. Query parameters of the same
    /// names set the properties too.
    /// </summary>
    public class Deployment
    {
        /// <summary>
        /// For the XML serializer.
        /// </summary>
        public Deployment() : this(false)
        {
        }

        /// <summary>
        /// With setDefaults the edition and platform are the ones /api/deploy/msi uses when the path
        /// names none (DL, 64).
        /// </summary>
        public Deployment(bool setDefaults)
        {
            if (setDefaults)
            {
                Edition = ClientEdition.Lite;
                OSPlatform = Platform.x64;
            }
        }

        public ClientEdition Edition { get; set; }

        public Platform OSPlatform { get; set; }

        /// <summary>
        /// host:port of the server the installed client connects to.
        /// </summary>
        public string NameServerIP { get; set; }

        public string AccountGroupName { get; set; }

        public string AccountCreateKey { get; set; }

        public bool AllowAccountCreation { get; set; }

        public string BrandId { get; set; }

        /// <summary>
        /// Files added to the installer as they are.
        /// </summary>
        public string[] ExtraFiles { get; set; }

        /// <summary>
        /// The edition as /api/deploy/msi/{edition} names it.
        /// </summary>
        [XmlIgnore]
        public string EditionAsString
        {
            get
            {
                switch (Edition)
                {
                    case ClientEdition.Standard:
                        return "SE";
                    case ClientEdition.Enterprise:
                        return "ESE";
                    default:
                        return "DL";
                }
            }
        }

        /// <summary>
        /// The platform as /api/deploy/msi/{edition}/{platform} names it.
        /// </summary>
        [XmlIgnore]
        public string OSPlatformAsString
        {
            get { return OSPlatform == Platform.x64 ? "64" : "32"; }
        }
    }
}
