/*
 * Holds one discovery target's connection details: address, user, SecureString password, LAPS and
 * LDAP options, and WMI timeouts. Setting Password and disposing the credential both pass the held
 * SecureString to Utility.SafeDispose.
 */
namespace Alnelio.Discovery
{
    using System;
    using System.Security;
    using System.Runtime.InteropServices;

    internal class DiscoveryCredential : AlnelioDisposable
    {
        private SecureString _password;

        public DiscoveryCredential()
        {
            // The timeouts are read once, so later config changes leave an existing credential's
            // values as they were unless callers set them.
            WmiConnectionTimeout = ConfigurationFactory.WmiConnectionTimeout;
            WmiCommandTimeout = ConfigurationFactory.WmiCommandTimeout;
        }

        public String Address { get; set; }
        public Int32 UserID { get; set; }
        public String UserName { get; set; }
        public SecureString Password
        {
            get
            {
                return _password;
            }
            set
            {
                Utility.SafeDispose(_password);
                _password = value;
            }
        }
        public String PasswordClear
        {
            get
            {
                // Convert the secure string object to a clear string.
                IntPtr pointer = IntPtr.Zero;
                try
                {
                    // The password is copied into unmanaged UTF-16 memory, then into an ordinary
                    // managed string that stays in memory until collected. A null Password makes
                    // this call throw ArgumentNullException.
                    pointer = Marshal.SecureStringToGlobalAllocUnicode(Password);
                    return Marshal.PtrToStringUni(pointer);
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(pointer); // always neuter the Pointer
                }
            }
        }
        public Boolean UseLoginCredential { get; set; }

        public Boolean UseLAPS { get; set; }
        public String LDAPServer { get; set; }

        public int WmiConnectionTimeout { get; set; }
        public int WmiCommandTimeout { get; set; }

        protected override void DisposeManaged()
        {
            Utility.SafeDispose(_password);
        }
        protected override void DisposeUnManaged()
        {
        }
    }
}
