/*
 * Extension methods used across the app: reflection-based property copying between unrelated
 * objects, adding fixed version and tracking query parameters to URLs, reading Description
 * attributes from enum values, and small string, list and exception helpers. GetAppliedFilters
 * turns a location's per-filter flags into a list, and IsAddedWithFilters sorts that list and
 * compares it with a wanted set.
 */
using TalveTro.App.Helper;
using TalveTro.App.Models;
using TalveTro.App.Troubleshoot;
using TalveTro.App.ViewModels;
using TalveTro.Common.Logging;
using TalveTro.Entity;
using TalveTro.Entity.Enums;
using TalveTro.Entity.Models;
using TalveTro.Infrastructure;
using TalveTro.Service.Helper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace TalveTro.App.Extension
{
    public static class Extension
    {
        /// <summary>
        /// Copies each readable public property of source onto the destination property with the
        /// same name. Matching is by name only, so the two types need not be related. A property is
        /// skipped unless the target has a public, non-static setter and its type accepts the
        /// source type. For example, an int source can fill an object target, but an object source
        /// never fills a string target.
        /// </summary>
        public static void CopyProperties(this object source, object destination)
        {
            if (source == null || destination == null)
                throw new Exception("Source or/and Destination Objects are null");

            var typeSrc = source.GetType();
            var typeDest = destination.GetType();
            foreach (var srcProp in typeSrc.GetProperties())
            {
                if (!srcProp.CanRead)
                    continue;
                var targetProperty = typeDest.GetProperty(srcProp.Name);
                if (targetProperty == null)
                    continue;
                if (!targetProperty.CanWrite)
                    continue;
                if (targetProperty.GetSetMethod(true) != null && targetProperty.GetSetMethod(true).IsPrivate)
                    continue;
                // GetSetMethod() without arguments returns only a public setter. For an internal
                // or protected setter it gives null, the lifted comparison null != 0 is true, and
                // the property is skipped.
                if ((targetProperty.GetSetMethod()?.Attributes & System.Reflection.MethodAttributes.Static) != 0)
                    continue;
                if (!targetProperty.PropertyType.IsAssignableFrom(srcProp.PropertyType))
                    continue;
                targetProperty.SetValue(destination, srcProp.GetValue(source, null), null);
            }
        }

        /// <summary>
        /// Adds the parameters with "&amp;" when the URL already has a query and with "?"
        /// otherwise. So "p?a=1" becomes "p?a=1&amp;version=…", while "p" becomes "p?version=…".
        /// </summary>
        public static string ToDefaultUrlValues(this string source)
        {
            if (source.Contains("?"))
            {
                source += "&";
            }
            else
            {
                source += "?";
            }

            source += $"version={TalveTro.Service.Helper.Common.ProductVersion}&platform=windows&utm_medium=apps&utm_source=windows&utm_campaign={TalveTro.Service.Helper.Common.ProductVersion}";

            return source;
        }

        /// <summary>
        /// Returns the text of the first DescriptionAttribute on the enum member, or the member
        /// name when it has none.
        /// </summary>
        public static string GetEnumDescription(this Enum enumValue)
        {
            var attribute = (DescriptionAttribute[])enumValue.GetType().GetField
                (enumValue.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attribute.Length == 0 ? enumValue.ToString() : attribute[0].Description;
        }

        public static int Index<T>(this IList<T> list, Func<T, bool> predicate)
        {
            var index = -1;
            if (list != null)
            {
                // Returns the index of the first match, or -1 for a null list or no match. A
                // matching null item is also reported as -1. The default value FirstOrDefault
                // gives for no match is not taken as a match.
                var item = list.FirstOrDefault(predicate);
                if (item != null && predicate(item))
                    index = list.IndexOf(item);
            }
            return index;
        }

        internal static bool IsStingNullorEmpty(this string str)
        {
            // Whitespace-only strings count as empty, so "  " gives true.
            if (string.IsNullOrEmpty(str) || string.IsNullOrWhiteSpace(str))
            {
                return true;
            }

            return false;
        }

        internal static bool IsStingNotNullorEmpty(this string str)
        {
            if ((!string.IsNullOrEmpty(str)) && (!string.IsNullOrWhiteSpace(str)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Follows InnerException links down to the deepest exception and returns its message; a
        /// null exception gives null.
        /// </summary>
        internal static string? GetInnerMostMessage(this Exception exception)
        {
            while (exception?.InnerException != null)
            {
                exception = exception.InnerException;
            }
            return exception?.Message;
        }

        /// <summary>
        /// Compares the two as sets: both lists are sorted first, so their order does not matter.
        /// The sort is in place, so the caller's filtersToMatch list is left reordered.
        /// </summary>
        internal static bool IsAddedWithFilters(this LocationModel location, List<LocationFilter> filtersToMatch)
        {
            var filters = location.GetAppliedFilters();
            filters.Sort();
            filtersToMatch.Sort();
            return filters.SequenceEqual(filtersToMatch) && filtersToMatch.SequenceEqual(filters);
        }

        /// <summary>
        /// Adds one entry per flag that is exactly true; false and null flags add nothing. Entries
        /// come out in the fixed order of the checks below.
        /// </summary>
        internal static List<LocationFilter> GetAppliedFilters(this LocationModel location)
        {
            List<LocationFilter> filters = new List<LocationFilter>();
            if (location.AddedWithQRFilter == true)
                filters.Add(LocationFilter.Recommended);
            if (location.AddedWithObfFilter == true)
                filters.Add(LocationFilter.DataObfuscation);
            if (location.AddedWithP2pFilter == true)
                filters.Add(LocationFilter.P2P);
            if (location.AddedWithTorFilter == true)
                filters.Add(LocationFilter.Tor);
            if (location.AddedWithVirtualFilter == true)
                filters.Add(LocationFilter.Virtual);

            return filters;
        }
    }
}
