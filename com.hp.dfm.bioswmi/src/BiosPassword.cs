using System;

namespace com.hp.dfm.bioswmi
{
    public static class BiosPassword
    {
        //Begin Password Constant Strings
        public const string UTF16_PASSWORD_PREFIX = "<utf-16/>";
        //End Password Constant Strings

        /// <summary>
        /// Does error checking before appending UTF16_PASSWORD_PREFIX.
        /// </summary>
        /// <param name="password">Password to append string is acceptable</param>
        /// <returns>string acceptable for use as the password or "" if the password string has improper syntax.  empty string in inputs proper syntax too.</returns>
        public static string FormatUTF16(string password)
        {
            //Empty or null string is valid to inidicate no password.
            if (String.IsNullOrEmpty(password))
            {
                return UTF16_PASSWORD_PREFIX;
            }

            if (password.StartsWith(UTF16_PASSWORD_PREFIX))
            {
                return password;
            }

            return UTF16_PASSWORD_PREFIX + password;
        }

        public static string FormatKBD(string Password)
        {
            throw new NotSupportedException("Old bios support is not implemented");
        }

    }
}
