using System;
using System.Text;
using System.Text.RegularExpressions;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// The rules and the wire encoding that the P2 Service and its clients share. A message is one
    /// line: its kind, then each field as Base64 of its UTF-8 bytes, separated by single spaces, so
    /// that profile XML and icon data cross intact.
    /// </summary>
    public static class PpConverter
    {
        // Account names also become file names, so they hold no path characters.
        private static readonly Regex s_usernameFormat = new Regex( @"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$" );

        public static bool IsValidUsernameFormat( string accountName )
        {
            return null != accountName && s_usernameFormat.IsMatch( accountName );
        }

        public static string Encode( string kind, params string[] fields )
        {
            StringBuilder line = new StringBuilder( kind );
            foreach ( string field in fields )
                line.Append( ' ' ).Append( Convert.ToBase64String( Encoding.UTF8.GetBytes( field ) ) );
            return line.ToString();
        }

        /// <summary>
        /// Returns the kind, then the fields.
        /// </summary>
        public static string[] Decode( string line )
        {
            string[] parts = line.Split( ' ' );
            for ( int i = 1; i < parts.Length; i++ )
                parts[i] = Encoding.UTF8.GetString( Convert.FromBase64String( parts[i] ) );
            return parts;
        }

        /// <summary>
        /// Lists of account names travel as one field, a name a line.
        /// </summary>
        public static string[] SplitNames( string field )
        {
            return field.Length == 0 ? new string[0] : field.Split( '\n' );
        }
    }
}
