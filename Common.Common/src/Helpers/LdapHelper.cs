/*
 * Connects to an LDAP directory described by an ActiveDirectorySettingsItem and runs connection
 * tests, credential checks, searches, group lookups and schema reads against it. Every public
 * method first asks GetDirectoryConnectionObjectAsync for a DirectoryEntry or a PrincipalContext,
 * which in turn gets its bind options from GetConnectionOptionsAsync. All directory calls block;
 * Task.FromResult only wraps results that are already computed, so the returned task is complete
 * once the directory round trip ends. Errors are not thrown to callers: each public method catches
 * them and returns an empty or default value, with the exception message where the return type has
 * room for one.
 */
using Common.Common.Extensions;
using Common.Common.Generics;
using Common.Common.Items.Ldap;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Threading.Tasks;

namespace Common.Common.Helpers
{
    /// <summary>
    ///   [2024.04.22][LDAP Helperを実装]
    /// </summary>
    public class LdapHelper : Singleton<LdapHelper>
    {
        /// <summary>
        /// Succeeds only if at least one user-class person entry is found. T is passed only to
        /// GetSearcher, and 10 sits where GetAllItemsAsync passes its size limit.
        /// </summary>
        public async Task<(bool isSucceed, string message)> LdapConnectionTestAsync<T>(ActiveDirectorySettingsItem activeDirectorySettingsItem)
        {
            try
            {
                // Disposing the entry and searcher at the end of the try also runs when an
                // exception jumps to the catch.
                using var entry = (DirectoryEntry)await GetDirectoryConnectionObjectAsync<DirectoryEntry>(activeDirectorySettingsItem);
                using var searcher = entry.GetSearcher<T>("(&(objectClass=user)(objectCategory=person))", 10);
                var result = searcher.FindOne();

                // An empty directory or a filter that matches nothing gives (false, "") with no
                // message, which sets it apart from a thrown error.
                return await Task.FromResult((result != null, string.Empty));
            }
            catch (Exception ex)
            {
                return await Task.FromResult((false, ex.Message));
            }
        }

        /// <summary>
        /// The (bool, string) pair produced by IsValidUser on the context is returned unchanged.
        /// </summary>
        public async Task<(bool isSucceed, string message)> ValidateUserAsync(ActiveDirectorySettingsItem activeDirectorySettingsItem, string userName, string password)
        {
            try
            {
                using var principalContext = (PrincipalContext)await GetDirectoryConnectionObjectAsync<PrincipalContext>(activeDirectorySettingsItem);
                return await Task.FromResult(principalContext.IsValidUser(userName, password));
            }
            catch (Exception ex)
            {
                return await Task.FromResult((false, ex.Message));
            }
        }

        /// <summary>
        /// resultList is used only on failure, so callers get an empty list rather than null, along
        /// with the exception text.
        /// </summary>
        public async Task<(List<T> groupList, string message)> GetAllItemsAsync<T>(ActiveDirectorySettingsItem activeDirectorySettingsItem, string filter, int sizelimit)
        {
            var resultList = new List<T>();

            try
            {
                using var entry = (DirectoryEntry)await GetDirectoryConnectionObjectAsync<DirectoryEntry>(activeDirectorySettingsItem);
                using var searcher = entry.GetSearcher<T>(filter, sizelimit);
                using var result = searcher.FindAll();
                // ToMapList already returns the (list, message) tuple, so it is passed through
                // without rewrapping.
                return await Task.FromResult(result.ToMapList<T>());
            }
            catch (Exception ex)
            {
                return await Task.FromResult((resultList, ex.Message));
            }
        }

        /// <summary>
        /// On failure, result is default(T), which is null for reference types, and message carries
        /// the exception text.
        /// </summary>
        public async Task<(T result, string message)> GetSingleUserAsync<T>(ActiveDirectorySettingsItem activeDirectorySettingsItem, string filter, int sizeLimit)
        {
            try
            {
                using var entry = (DirectoryEntry)await GetDirectoryConnectionObjectAsync<DirectoryEntry>(activeDirectorySettingsItem);
                using var searcher = entry.GetSearcher<T>(filter, sizeLimit);
                var result = searcher.FindOne()
                                   .ToMapSingle<T>();

                return await Task.FromResult(result);
            }
            catch (Exception ex)
            {
                return await Task.FromResult((default(T), ex.Message));
            }
        }

        /// <summary>
        /// FindByIdentity returns null when no principal matches. GetGroups then throws, and the
        /// catch returns the empty list with that message.
        /// </summary>
        public async Task<(List<T> data, string error)> GetGroupsByUserAsync<T>(ActiveDirectorySettingsItem activeDirectorySettingsItem, string userName)
        {
            var resultList = new List<T>();

            try
            {
                using var connectionEntry = (PrincipalContext)await GetDirectoryConnectionObjectAsync<PrincipalContext>(activeDirectorySettingsItem);
                using var user = UserPrincipal.FindByIdentity(connectionEntry, userName);
                using var groups = user.GetGroups();
                // Groups are mapped one by one. If a mapping fails partway through, the groups
                // already added are still returned along with the error message.
                foreach (var item in groups)
                {
                    // Only the result part of ToMapSingle's tuple is kept; its message is dropped.
                    var putobject = ((DirectoryEntry)item.GetUnderlyingObject()).ToMapSingle<T>();
                    resultList.Add(putobject.result);
                }

                return await Task.FromResult((resultList, string.Empty));
            }
            catch (Exception ex)
            {
                return await Task.FromResult((resultList, ex.Message));
            }
        }

        /// <summary>
        /// Returns a boxed enum whose type depends on T: ContextOptions for PrincipalContext, and
        /// AuthenticationTypes for anything else. The caller must cast to the matching type.
        /// </summary>
        private async Task<object> GetConnectionOptionsAsync<T>(ActiveDirectorySettingsItem activeDirectorySettingsItem)
        {
            try
            {
                if (typeof(T) == typeof(PrincipalContext))
                {
                    // IsSecure picks SSL on top of Negotiate; otherwise Negotiate with Sealing and
                    // Signing.
                    return await Task.FromResult(activeDirectorySettingsItem.IsSecure ? ContextOptions.Negotiate | ContextOptions.SecureSocketLayer : ContextOptions.Negotiate | ContextOptions.Sealing | ContextOptions.Signing);
                }
                else if (typeof(T) == typeof(DirectoryEntry))
                {
                    return await Task.FromResult(activeDirectorySettingsItem.IsSecure ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure);
                }
            }
            catch
            {
            }

            // Reached when T is neither supported type or when reading the settings threw, for
            // example because the settings item was null.
            if (typeof(T) == typeof(PrincipalContext))
                return await Task.FromResult(ContextOptions.Signing);
            else
                return await Task.FromResult(AuthenticationTypes.Secure);
        }

        private async Task<object> GetDirectoryConnectionObjectAsync<T>(ActiveDirectorySettingsItem activeDirectorySettingsItem)
        {
            var opts = await GetConnectionOptionsAsync<T>(activeDirectorySettingsItem);

            if (typeof(T) == typeof(PrincipalContext))
            {
                // IsAuthentication decides whether the stored, encrypted user name and password
                // are decrypted and passed to the bind. Without it, the bind uses the current
                // process identity.
                if (activeDirectorySettingsItem.IsAuthentication)
                {
                    return await Task.FromResult<PrincipalContext>(
                        new PrincipalContext(ContextType.Domain,
                                                $"{activeDirectorySettingsItem.DomainFQDN}:{activeDirectorySettingsItem.PortNumber}",
                                                 null,
                                                 (ContextOptions)opts,
                                                 activeDirectorySettingsItem.UserName.ToDecrypt(),
                                                 activeDirectorySettingsItem.Password.ToDecrypt()));
                }
                else
                {
                    return await Task.FromResult<PrincipalContext>(
                        new PrincipalContext(ContextType.Domain,
                                                $"{activeDirectorySettingsItem.DomainFQDN}:{activeDirectorySettingsItem.PortNumber}",
                                                null,
                                                (ContextOptions)opts));
                }
            }
            else if (typeof(T) == typeof(DirectoryEntry))
            {
                if (activeDirectorySettingsItem.IsAuthentication)
                {
                    // As in the PrincipalContext branch, stored credentials are decrypted before binding.
                    return await Task.FromResult<DirectoryEntry>(
                        new DirectoryEntry($@"LDAP://{activeDirectorySettingsItem.DomainFQDN}:{activeDirectorySettingsItem.PortNumber}",
                                           activeDirectorySettingsItem.UserName.ToDecrypt(),
                                           activeDirectorySettingsItem.Password.ToDecrypt(),
                                           (AuthenticationTypes)opts));
                }
                else
                {
                    return await Task.FromResult<DirectoryEntry>(
                        new DirectoryEntry($@"LDAP://{activeDirectorySettingsItem.DomainFQDN}:{activeDirectorySettingsItem.PortNumber}", null, null, (AuthenticationTypes)opts));
                }
            }
            else
            {
                // Any other T gives null, which would make the callers' casts and using statements
                // fail at the first member access.
                return await Task.FromResult<object>(null);
            }
        }

        /// <summary>
        /// Lists every property name the schema class allows, mandatory and optional. Any failure,
        /// including an unknown classType, is swallowed and leaves the list empty or partly filled.
        /// </summary>
        public async Task<List<string>> GetAllAttributes(ActiveDirectorySettingsItem activeDirectorySettingsItem, string classType = "user")
        {
            List<string> ret = new List<string>();

            try
            {

                DirectoryContext dc;

                // Here credentials are used only when IsSecure is set and both stored values are
                // non-empty. The emptiness check runs on the values before they are decrypted.
                if (activeDirectorySettingsItem.IsSecure && activeDirectorySettingsItem.UserName.IsNotNullOrEmpty() && activeDirectorySettingsItem.Password.IsNotNullOrEmpty())
                    dc = new DirectoryContext(DirectoryContextType.Forest, 
                                              activeDirectorySettingsItem.DomainFQDN,
                                              activeDirectorySettingsItem.UserName.ToDecrypt(),
                                              activeDirectorySettingsItem.Password.ToDecrypt());
                else
                    dc = new DirectoryContext(DirectoryContextType.Forest, activeDirectorySettingsItem.DomainFQDN);

                // The schema is read at forest scope, so DomainFQDN must resolve to a forest; the
                // port number is not used here.
                using (ActiveDirectorySchema schema = ActiveDirectorySchema.GetSchema(dc))
                {
                    foreach (ActiveDirectorySchemaProperty prop in schema.FindClass(classType).GetAllProperties())
                    {
                        ret.Add(prop.Name);
                    }
                }
            }
            catch
            {
            }

            return await Task.FromResult(ret);
        }
    }
}
