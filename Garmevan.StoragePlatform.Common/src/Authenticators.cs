/*
 * Maps string names to authenticator types and resolves instances of them through dependency
 * injection. Register stores a name only if the service provider already has at least one
 * registration for the type. GetAuthenticator and TryGetAuthenticator then find the type by name
 * and ask the provider for an instance. The name-to-type map is static, so every instance of this
 * class shares it, and Clear empties it for all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.Common.Interface;
using Microsoft.Extensions.DependencyInjection;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.Common
{
   /// <summary>
   ///  Dyamically  injects authentication classes instead of  scattered code
   /// </summary>
   /// <seealso cref="Garmevan.StoragePlatform.Common.Interface.IAuthenticators" />
   public class Authenticators : IAuthenticators
   {
      //API-based authenticators
      public const string AccountAuthenticator = nameof(AccountAuthenticator);
      public const string MirrorAuthenticator = nameof(MirrorAuthenticator);
      public const string RSAuthenticator = nameof(RSAuthenticator);
      public const string SPAdminAuthenticator = nameof(SPAdminAuthenticator);
      public const string SPAuthenticator = nameof(SPAuthenticator);

      //Power-Control authenticators
      public const string ASTokenAuthenticator = nameof(ASTokenAuthenticator);
      public const string ClientAuthenticator = nameof(ClientAuthenticator);
      public const string SPLogAuthenticator = nameof(SPLogAuthenticator);

      private readonly IServiceProvider _serviceProvider;

      public Authenticators(IServiceProvider serviceProvider)
      {
         _serviceProvider = serviceProvider;
      }

      /// <summary>
      /// Registers an authenticator type
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <param name="authenticatorName"></param>
      public void Register<T>(string authenticatorName) where T : ISPUserAuthentication
      {
         var serviceType = typeof(T);

         // GetServices yields an empty sequence when nothing is registered for the type. The type
         // must therefore be added to the DI container before Register is called.
         if (!_serviceProvider.GetServices(serviceType).Any())
         {
            throw new Exception(Properties.Resources.Service_has_not_yet_been_registered_for_dependency_injection__x.FormatWith(serviceType));
         }

         // Dictionary.Add throws ArgumentException when the name is already present, and
         // ArgumentNullException when it is null. Names are compared with the default comparer,
         // which is ordinal and case-sensitive.
         _authenticators.Add(authenticatorName, typeof(T));
      }

      /// <summary>
      /// Return the fed authenticator type
      /// </summary>
      /// <param name="authenticatorName"></param>
      /// <returns></returns>
      /// <exception cref="Exception"></exception>
      public ISPUserAuthentication GetAuthenticator(string authenticatorName)
      {
         // An unknown name throws here. TryGetAuthenticator reports false instead.
         if (!_authenticators.TryGetValue(authenticatorName, out var authenticatorType))
         {
            throw new Exception(Properties.Resources.x_has_not_been_registered.FormatWith(authenticatorName));
         }

         // Whether the caller gets a new or a shared instance depends on the lifetime of the DI
         // registration, not on this class.
         return (ISPUserAuthentication)_serviceProvider.GetRequiredService(authenticatorType);
      }

      public bool IsRegistered(string authenticatorName)
      {
         return _authenticators.ContainsKey(authenticatorName);
      }

      public bool TryGetAuthenticator(string authenticatorName, out ISPUserAuthentication authenticator)
      {
         if (!_authenticators.TryGetValue(authenticatorName, out var authenticatorType)) 
         {
            authenticator = null;
            return false;
         }

         authenticator = (ISPUserAuthentication)_serviceProvider.GetRequiredService(authenticatorType);
         return true;
      }

      internal static void Clear()
      {
         _authenticators.Clear();
      }

      /// <summary>
      /// Static, so registrations made through any instance are visible to every instance, and to
      /// Clear.
      /// </summary>
      private static Dictionary<string, Type> _authenticators = new Dictionary<string, Type>();
   }
}
