/*
 * Defines the user record in a fixed sequential layout so that it can be marshalled to and from
 * unmanaged code. Strings travel as BSTRs and numbers as 1- or 2-byte integers.
 */
using System.Runtime.InteropServices;

namespace AnsurUserManagement
{
    /// <summary>
    /// BStr fields are always marshalled as Unicode BSTRs, so CharSet.Ansi does not change how the
    /// string fields are passed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct UserDetails
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string UserName;
        [MarshalAs(UnmanagedType.BStr)]
        public string LoginPassword;
        [MarshalAs(UnmanagedType.BStr)]
        public string SignaturePassword;
        [MarshalAs(UnmanagedType.BStr)]
        public string firstName;
        [MarshalAs(UnmanagedType.BStr)]
        public string lastName;
        [MarshalAs(UnmanagedType.BStr)]
        public string uniqueId;
        /// <summary>
        /// I1 is a signed one-byte type, so an unmanaged reader sees byte values above 127 as
        /// negative.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public byte authorityLevel;
        [MarshalAs(UnmanagedType.I1)]
        public byte passwordExpiration;
        [MarshalAs(UnmanagedType.I2)]
        public short daysLeftForLoginPasswordExpiry;
        [MarshalAs(UnmanagedType.I2)]
        public short daysLeftForSignaturePasswordExpiry;
        /// <summary>
        /// Each password change date is held as separate day, month and year fields, not as one
        /// date value.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public byte LoginPwdChangeDay;
        [MarshalAs(UnmanagedType.I1)]
        public byte LoginPwdChangeMonth;
        [MarshalAs(UnmanagedType.I2)]
        public short LoginPwdChangeYear;
        [MarshalAs(UnmanagedType.I1)]
        public byte SignPwdChangeDay;
        [MarshalAs(UnmanagedType.I1)]
        public byte SignPwdChangeMonth;
        [MarshalAs(UnmanagedType.I2)]
        public short SignPwdChangeYear;
        /// <summary>
        /// Flags here are bytes marshalled as I1, not bool, so each takes exactly one byte in the
        /// layout.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public byte isEnabled;
        [MarshalAs(UnmanagedType.I1)]
        public byte loginpasswordchanged;
        [MarshalAs(UnmanagedType.I1)]
        public byte signaturepasswordChanged;
    }
}
