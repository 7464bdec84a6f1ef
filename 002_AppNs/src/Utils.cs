/*
 * Shared helpers: a process-wide id counter, fixed file names, the Guid packing used by the helper
 * classes, checkpoint file naming and parsing, verbosity-gated console output, conversion of
 * diagram ports and links to model ids, and extraction of digits from text. Guid encoding writes a
 * scope byte at index 0, followed by the bytes BitConverter produces for each value. Decoding
 * checks that byte first, so a Guid of another scope is rejected with all outputs at zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Belbeno.WinForms.Common;
using Belbeno.Oik.Tm;
using Belbeno.Oik.Tm.Conf;
using Belbeno.Oik.Tm.GI;
using Northwoods.Go;
using AppNs.Io;
using AppNs.Model.DocObjects;

namespace AppNs
{
    public static class Utils
    {
        static int _runtimeId;

        /// <summary>
        /// Returns 1 on the first call and one more on each later call within the process.
        /// </summary>
        public static int GetNextId()
        {
            return _runtimeId = _runtimeId + 1;
        }

        public static string GetSubstationCatalogFileName()
        {
            return "substationCatalog.xml";
        }

        public static string GetGeneralSchemeFileName()
        {
            return "gscheme.xml";
        }

        /// <summary>
        /// Reads the scope byte that EncodeGuid writes at index 0. Guid.ToByteArray returns the
        /// bytes in the same order the byte-array constructor took them.
        /// </summary>
        public static GuidScopeEnum GetGuidScope( Guid guid )
        {
            return (GuidScopeEnum)guid.ToByteArray()[0];
        }

        /// <summary>
        /// Fragments are copied back to back starting at byte 1, and empty ones are skipped. A zero
        /// tailByte is not written, which changes nothing because the array starts zeroed. Example:
        /// two 4-byte fragments fill bytes 1–8, and the tail goes to byte 9.
        /// </summary>
        public static Guid EncodeGuid( byte scope, IReadOnlyCollection<byte[]> fragments, byte tailByte )
        {
            byte[] bytes = new byte[16];
            bytes[0] = scope;
            int position = 1;
            foreach( byte[] fragment in fragments )
            {
                if( fragment.Length != 0 )
                {
                    Array.Copy( fragment, 0, bytes, position, fragment.Length );
                    position += fragment.Length;
                }
            }
            if( tailByte != 0 )
            {
                bytes[position] = tailByte;
            }
            return new Guid( bytes );
        }

        /// <summary>
        /// Fixed layout: num1 at bytes 1–4, num2 at 5–8, num3 at 9–12, with bytes 13–15 left zero.
        /// Skipping a zero value gives the same bytes as copying it, so DecodeGuid returns 0 for
        /// it. Example: scope s with 5, 7, 0 yields s, 05 00 00 00, 07 00 00 00 and then zeros on a
        /// little-endian machine.
        /// </summary>
        public static Guid EncodeGuid( byte scope, int num1, int num2, int num3 )
        {
            byte[] bytes = new byte[16];
            bytes[0] = scope;
            Array.Copy( BitConverter.GetBytes( num1 ), 0, bytes, 1, 4 );
            if( num2 != 0 )
                Array.Copy( BitConverter.GetBytes( num2 ), 0, bytes, 5, 4 );
            if( num3 != 0 )
                Array.Copy( BitConverter.GetBytes( num3 ), 0, bytes, 9, 4 );
            return new Guid( bytes );
        }

        public static bool DecodeGuid( Guid guid, byte scope, out int num1, out int num2, out int num3 )
        {
            num1 = num2 = num3 = 0;
            byte[] bytes = guid.ToByteArray();
            // With the wrong scope it returns false and leaves every output at zero.
            if( bytes[0] != scope )
            {
                return false;
            }
            num1 = BitConverter.ToInt32( bytes, 1 );
            num2 = BitConverter.ToInt32( bytes, 5 );
            num3 = BitConverter.ToInt32( bytes, 9 );
            return true;
        }

        /// <summary>
        /// Reads the layout written by the fragment overload with two 4-byte parts: ints at bytes 1
        /// and 5 and the tail byte at byte 9.
        /// </summary>
        public static bool DecodeGuidIntIntByte( Guid guid, byte scope, out int num1, out int num2, out byte num3 )
        {
            num1 = num2 = 0;
            num3 = 0;
            byte[] bytes = guid.ToByteArray();
            if( bytes[0] != scope )
            {
                return false;
            }
            num1 = BitConverter.ToInt32( bytes, 1 );
            num2 = BitConverter.ToInt32( bytes, 5 );
            num3 = bytes[9];
            return true;
        }

        /// <summary>
        /// Zero-padded fields give every name the same length, so names sort by time as plain text,
        /// and they match GetCheckpointFileSearchPattern.
        /// </summary>
        public static string GetCheckpointFileName( DateTime dt )
        {
            return string.Format( "gscheme_{0:0000}-{1:00}-{2:00}_{3:00}.{4:00}.{5:00}.xml", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second );
        }

        /// <summary>
        /// Same format as the DateTime overload, applied to checkpoint.Dt.
        /// </summary>
        public static string GetCheckpointFileName( CheckpointInfo checkpoint )
        {
            DateTime dt = checkpoint.Dt;
            return string.Format( "gscheme_{0:0000}-{1:00}-{2:00}_{3:00}.{4:00}.{5:00}.xml", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second );
        }

        public static string GetCheckpointFileSearchPattern()
        {
            // Each ? stands for one digit position of a checkpoint name, and the * allows an extra
            // suffix before .xml.
            return "gscheme_????-??-??_??.??.??*.xml";
        }

        public static bool ParseCheckpointFileName( string fileName, out DateTime dt ) // name looks like: gscheme_2023-11-15_09.10.01*.xml
        {
            dt = default;
            // Splitting on space, underscore, dash and dot gives gscheme, year, month, day, hour,
            // minute, second and xml, plus any parts from a suffix. Fewer than seven parts means
            // there is no full timestamp.
            string[] parts = fileName.Split( [' ', '_', '-', '.'] );
            if( parts.Length < 7 )
            {
                return false;
            }
            int y = Convert.ToInt32( parts[1] ); // "gscheme",
            int mon = Convert.ToInt32( parts[2] );
            int d = Convert.ToInt32( parts[3] );
            int h = Convert.ToInt32( parts[4] );
            int m = Convert.ToInt32( parts[5] );
            int sec = Convert.ToInt32( parts[6] );
            dt = new DateTime( y, mon, d, h, m, sec );
            return true;
        }

        public static int ConsoleVerbosity { get; set; }

        /// <summary>
        /// A negative ConsoleVerbosity silences all output. Otherwise a message is shown only when
        /// its verbosity is not above the setting. Example: a setting of 1 shows levels 0 and 1 and
        /// drops level 2.
        /// </summary>
        public static void ConsoleWriteLine( string text, bool forceOut = true, int verbosity = 0 )
        {
            if( ConsoleVerbosity < 0 )
                return;
            if( ConsoleVerbosity < verbosity )
                return;
            AppNs.ConsoleFns.WriteLineWithTime( text, forceOut );
        }

        /// <summary>
        /// Same gate as ConsoleWriteLine, but the time stamp includes hundredths of a second.
        /// </summary>
        public static void ConsoleWriteLine2( string text, bool forceOut = true, int verbosity = 0 )
        {
            if( ConsoleVerbosity < 0 )
                return;
            if( ConsoleVerbosity < verbosity )
                return;
            AppNs.ConsoleFns.WriteLineWithTime2( text, forceOut );
        }

        /// <summary>
        /// Formats the identity as scheme:item#alias, leaving out the scheme part when it is 0 and
        /// the alias part when it is empty. Example: scheme 5, item 7 and alias a give 5:7#a, while
        /// scheme 0 and item 42 give 42. A null or unresolved port gives null.
        /// </summary>
        public static string GetModelPortIdentity( IGoPort port )
        {
            if( port == null )
                return null;
            if( !port.GetModelPortIdentity( out int schemeId, out int itemId, out string portAlias ) )
            {
                return null;
            }
            string result = schemeId == 0 ? "" : schemeId.ToString( CultureInfo.InvariantCulture ) + ":";
            result += itemId.ToString( CultureInfo.InvariantCulture );
            if( !string.IsNullOrEmpty( portAlias ) )
            {
                result += "#" + portAlias;
            }
            return result;
        }

        /// <summary>
        /// Returns from scheme, from item, to scheme and to item, in that order. A missing or
        /// unresolved port, or a value that is not positive, keeps the defaults of 65535 for a
        /// scheme and -1 for an item.
        /// </summary>
        public static int[] ToNodeIds( IGoPort fromPort, IGoPort toPort )
        {
            int fromSchemeId = 65535;
            int fromItemId = -1;
            int toSchemeId = 65535;
            int toItemId = -1;

            if( fromPort != null && fromPort.GetModelPortIdentity( out int fSchemeId, out int fItemId, out string _  ) )
            {
                if( fSchemeId > 0 )
                    fromSchemeId = fSchemeId;
                if( fItemId > 0 )
                    fromItemId = fItemId;
            }
            if( toPort != null && toPort.GetModelPortIdentity( out int tSchemeId, out int tItemId, out string _ ) )
            {
                if( tSchemeId > 0 )
                    toSchemeId = tSchemeId;
                if( tItemId > 0 )
                    toItemId = tItemId;
            }
            return [fromSchemeId, fromItemId, toSchemeId, toItemId];
        }

        /// <summary>
        /// Each LinkBase contributes the id of its UnitedLink when that is set, and otherwise its
        /// own id if it is a server model item. Other links are skipped, and the output follows the
        /// input order.
        /// </summary>
        public static List<string> ToServerModelValue( IEnumerable<IGoLink> links )
        {
            List<string> result = [];
            foreach( IGoLink goLink in links )
            {
                if( goLink is LinkBase link )
                {
                    IServerModelItem mi = link.UnitedLink ?? link as IServerModelItem;
                    if( mi == null )
                    {
                        continue;
                    }
                    result.Add( mi.ItemId.ToString( CultureInfo.InvariantCulture ) );
                }
            }
            return result;
        }

        /// <summary>
        /// Same selection as ToServerModelValue, but it returns the ids as numbers instead of
        /// invariant-culture strings.
        /// </summary>
        public static List<int> ToIds( IEnumerable<IGoLink> links )
        {
            List<int> result = [];
            foreach( IGoLink goLink in links )
            {
                if( goLink is LinkBase link )
                {
                    IServerModelItem mi = link.UnitedLink ?? link as IServerModelItem;
                    if( mi == null )
                    {
                        continue;
                    }
                    result.Add( mi.ItemId );
                }
            }
            return result;
        }

        public static DataTable CreateLineTypeTable( bool withNone )
        {
            return EnumFns.CreateEnumTable<LineType>( typeof(Byte), EnumTranslator.Instance.GetName, false, withNone ? -1 : 1 );
        }

        // Ищет в тексте число начиная со с поиска с первой цифр. 
        public static bool TryExtractFirstNumber( string text, out uint number, out int index )
        {
            // Takes the first run of digits. Example: T12a34 gives number 12 and index 1. A run
            // too large for uint makes uint.Parse throw.
            number = 0;
            index = -1;
            Match m = Regex.Match( text, @"\d+" );
            if( !m.Success )
            {
                return false;
            }
            number = uint.Parse( m.Value );
            index = m.Index;
            return true;
        }

        /// <summary>
        /// Same digit search as TryExtractFirstNumber, returning 0 when the text has no digits.
        /// </summary>
        public static uint ExtractFirstNumber( string text ) // Ищет в тексте первое число.
        {
            Match m = Regex.Match( text, @"\d+" );
            return m.Success ? uint.Parse( m.Value ) : 0;
        }
    }
}
