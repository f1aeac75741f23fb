/*
 * Helpers that read directory-search results and map them onto DTO classes by property name.
 * `GetSearcher` builds a subtree search that loads one attribute per public property of `T`.
 * `ToMapList` and `ToMapSingle` then copy the first value of each matching attribute into a new
 * `T`, turning GUID and SID byte arrays into readable values. Most helpers report failure through
 * a null, empty or default result, or through an error string, rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

namespace Common.Common.Extensions
{
    public static class LdapExtensions
    {
        /// <summary>
        /// `T` must have a parameterless constructor, since `Activator.CreateInstance&lt;T&gt;` is
        /// used only to find its public properties; if that or any setup step throws, the method
        /// returns null.
        /// </summary>
        public static DirectorySearcher GetSearcher<T>(this DirectoryEntry dEntry, string filter, int sizeLimit)
        {
            try
            {
                var dto = Activator.CreateInstance<T>();
                DirectorySearcher dSearch = new DirectorySearcher(dEntry)
                {
                    SearchScope = SearchScope.Subtree,
                    SizeLimit = sizeLimit,
                    PageSize = 500,
                    Filter = filter,
                };

                var dtoProperties = dto.GetType().GetProperties();
                foreach (var item in dtoProperties)
                {
                    // DTO property names are used directly as LDAP attribute names, so a property
                    // is only filled later if an attribute of the same name exists.
                    dSearch.PropertiesToLoad.Add(item.Name);
                }

                return dSearch;
            }
            catch
            {

            }

            return null;
        }

        /// <summary>
        /// Returns the attribute's first value as text, or an empty string when the result is null
        /// or the attribute is absent or empty.
        /// </summary>
        public static string GetPropertyValue(this SearchResult sr, string propertyName)
        {
            var result = string.Empty;

            if (sr == null)
            {
                return result;
            }

            if (IsExistsProperty(sr, propertyName))
            {
                result = Convert.ToString(sr.Properties[propertyName][0]) ?? String.Empty;
            }

            return result;
        }

        public static object GetPropertyValueAsObject(this SearchResult sr, string propertyName)
        {
            object result = null;

            if (sr == null)
            {
                return result;
            }

            if (IsExistsProperty(sr, propertyName))
            {
                result = sr.Properties[propertyName][0];
            }

            return result;
        }

        public static object GetPropertyValueAsObject(this DirectoryEntry de, string propertyName)
        {
            object result = null;

            if (de == null)
            {
                return result;
            }

            if (IsExistsProperty(de, propertyName))
            {
                result = de.Properties[propertyName][0];
            }

            return result;
        }

        public static bool IsExistsProperty(this SearchResult sr, string propertyName)
        {
            if (sr == null)
            {
                return false;
            }

            // An attribute counts as present only when it has at least one value.
            return sr.Properties[propertyName] != null && sr.Properties[propertyName].Count > 0;
        }

        public static bool IsExistsProperty(this DirectoryEntry de, string propertyName)
        {
            if (de == null)
            {
                return false;
            }

            return de.Properties[propertyName] != null && de.Properties[propertyName].Count > 0;
        }

        /// <summary>
        /// Folds both a failed check and any thrown exception into a (false, message) pair, so
        /// callers never see the exception itself.
        /// </summary>
        public static (bool isValid, string message) IsValidUser(this PrincipalContext domainContext, string userName, string password)
        {
            try
            {
                var isValid = domainContext.ValidateCredentials(userName, password);
                return (isValid, isValid ? string.Empty : "Invalid username or password");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        public static (List<T> result, string error) ToMapList<T>(this SearchResultCollection sCollection)
        {
            try
            {
                var dto = Activator.CreateInstance<T>();
                var dtoProperties = dto.GetType().GetProperties();
                List<T> list = new List<T>();

                // Each entry is mapped by `ToMapSingle`, whose error string is dropped, so one
                // entry that fails to map adds a default value instead of stopping the list.
                foreach (var item in sCollection)
                {
                    var sResult = (SearchResult)item;
                    var itemDto = ToMapSingle<T>(sResult).result;
                    list.Add(itemDto);
                }

                return (list, string.Empty);
            }
            catch (Exception ex)
            {
                // An exception at any point discards entries mapped so far and returns an empty
                // list with the full exception text.
                return (new List<T>(), ex.ToString());
            }
        }

        public static (T result, string error) ToMapSingle<T>(this SearchResult sResult)
        {
            T result;

            try
            {
                var dto = Activator.CreateInstance<T>();
                var dtoProperties = dto.GetType().GetProperties();
                // The first instance only supplies the property list; this second one receives the
                // values and is returned.
                var map = Activator.CreateInstance<T>();

                foreach (var item in dtoProperties)
                {
                    var sValue = GetPropertyValueAsObject(sResult, item.Name);
                    if (sValue != null)
                    {
                        try
                        {
                            // Special property names expect raw byte-array attributes. A GUID
                            // property gets a `Guid`, and a SID property gets the SID's string
                            // form (starting "S-1-").
                            switch (item.Name)
                            {
                                case "ObjectGUID":
                                case "DomainObjectGUID":
                                    item.SetValue(map, new Guid((byte[])sValue));
                                    break;

                                case "ObjectSid":
                                case "DomainObjectSid":
                                    item.SetValue(map, new SecurityIdentifier((byte[])sValue, 0).ToString());
                                    break;

                                default:
                                    // Other properties receive the value as a string, so the
                                    // target property must accept a string.
                                    item.SetValue(map, sValue.ToString());
                                    break;

                            }
                        }
                        catch
                        {

                        }
                    }
                }

                result = map;

                return (result, string.Empty);
            }
            catch (Exception ex)
            {
                // Reached only when `T` cannot be created or its properties cannot be read; the
                // result is then the default of `T` with the exception text.
                result = default(T);
                return (result, ex.ToString());
            }
        }

        /// <summary>
        /// Same mapping as the `SearchResult` overload, but reading attribute values from a
        /// `DirectoryEntry`.
        /// </summary>
        public static (T result, string error) ToMapSingle<T>(this DirectoryEntry dEntry)
        {
            T result;

            try
            {
                var dto = Activator.CreateInstance<T>();
                var dtoProperties = dto.GetType().GetProperties();
                var map = Activator.CreateInstance<T>();

                foreach (var item in dtoProperties)
                {
                    var sValue = GetPropertyValueAsObject(dEntry, item.Name);
                    if (sValue != null)
                    {
                        try
                        {
                            switch (item.Name)
                            {
                                case "ObjectGUID":
                                case "DomainObjectGUID":
                                    item.SetValue(map, new Guid((byte[])sValue));
                                    break;

                                case "ObjectSid":
                                case "DomainObjectSid":
                                    item.SetValue(map, new SecurityIdentifier((byte[])sValue, 0).ToString());
                                    break;

                                default:
                                    item.SetValue(map, sValue.ToString());
                                    break;

                            }
                        }
                        catch
                        {

                        }
                    }
                }

                result = map;

                return (result, string.Empty);
            }
            catch (Exception ex)
            {
                result = default(T);
                return (result, ex.ToString());
            }
        }
    }
}
