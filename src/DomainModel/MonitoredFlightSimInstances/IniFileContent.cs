/*
 * Reads an INI file into nested dictionaries with the Win32 GetPrivateProfileStringW call: first
 * the section names, then each section's key names, then each value, throwing Win32Exception
 * whenever the call leaves a nonzero last error. Names can be upper-cased invariantly, and
 * sections are filtered by a regex tested against the possibly upper-cased name.
 */
using System;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances
{
    public static class IniFileContent
    {
        /// <summary>
        /// With upper-casing on, section "fltsim.0" becomes "FLTSIM.0" and matches a pattern such
        /// as ^FLTSIM\.\d+$, which rejects it without upper-casing. Lookups still pass the file's
        /// own spelling. Two names equal after upper-casing share one entry, and the later one read
        /// overwrites the earlier.
        /// </summary>
        public static Dictionary< String, Dictionary< String, String > > Read( String path, Boolean makeCategoriesAndKeysInvariantUpperCase, Regex categoryNameInclusionRegex )
        {
            var result = new Dictionary< String, Dictionary< String, String > >();

            foreach ( var category in GetCategories( path ) )
            {
                var correctedCategory = makeCategoriesAndKeysInvariantUpperCase ? category.ToUpperInvariant() : category;

                if ( categoryNameInclusionRegex == null || categoryNameInclusionRegex.IsMatch( correctedCategory ) )
                {
                    var keys = GetKeys( path, category );
                    var categoryDictionary = new Dictionary<string, string>();

                    result[ correctedCategory ] = categoryDictionary;

                    foreach ( var key in keys )
                    {
                        // The call writes the value followed by a null character into the padded
                        // buffer, so the text before the first null is the value.
                        var sb = new String( ' ', 65536 );
                        GetPrivateProfileString( category, key, null, sb, 65536, path );

                        var lastError = Marshal.GetLastWin32Error();
                        if ( lastError != 0 )
                        {
                            throw new Win32Exception( lastError, String.Format( "Unable to read the key {0} in the category {1} from {2}", key, category, path ) );
                        }

                        var correctedKey = makeCategoriesAndKeysInvariantUpperCase ? key.ToUpperInvariant() : key;

                        categoryDictionary[ correctedKey ] = sb.Split( '\0' )[ 0 ];
                    }
                }
            }

            return result;
        }


        static List<String> GetCategories( String iniFile )
        {
            String sb = new String( ' ', 65536 );
            GetPrivateProfileString( null, null, null, sb, 65536, iniFile );

            var lastError = Marshal.GetLastWin32Error();
            if ( lastError != 0 )
            {
                throw new Win32Exception( lastError, String.Format( "Unable to read categories from {0}", iniFile ) );
            }

            // With both names null, the buffer receives each section name followed by a null, plus
            // one extra null. Splitting "A\0B\0\0   " gives A, B, an empty string and the leftover
            // padding, and RemoveRange drops those last two.
            var parts = new List<String>( sb.Split( '\0' ) );
            parts.RemoveRange( parts.Count - 2, 2 );

            return parts;
        }


        static List<String> GetKeys( String iniFile, String category )
        {
            String sb = new String( ' ', 32768 );
            GetPrivateProfileString( category, null, null, sb, 32768, iniFile );

            var lastError = Marshal.GetLastWin32Error();
            if ( lastError != 0 )
            {
                throw new Win32Exception( lastError, String.Format( "Unable to read the keys in the category {0} from {1}", category, iniFile ) );
            }

            var parts = new List<String>( sb.Split( '\0' ) );
            // Same layout as the section list, holding the key names of one section in a
            // 32768-character buffer.
            parts.RemoveRange( parts.Count - 2, 2 );

            return parts;
        }


        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 GetPrivateProfileString(
            [MarshalAs(UnmanagedType.LPWStr)]String lpAppName,
            [MarshalAs(UnmanagedType.LPWStr)]String lpKeyName,
            [MarshalAs(UnmanagedType.LPWStr)]String lpDefault,
            [MarshalAs(UnmanagedType.LPWStr)]String lpReturnString,
            [MarshalAs(UnmanagedType.I4)]Int32 nSize,
            [MarshalAs(UnmanagedType.LPWStr)]String lpFilename);


        [DllImport("KERNEL32.DLL", EntryPoint = "WritePrivateProfileStringW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Int32 WritePrivateProfileString(
            [MarshalAs(UnmanagedType.LPWStr)]String lpAppName,
            [MarshalAs(UnmanagedType.LPWStr)]String lpKeyName,
            [MarshalAs(UnmanagedType.LPWStr)]String lpString,
            [MarshalAs(UnmanagedType.LPWStr)]String lpFilename);
    }
}
