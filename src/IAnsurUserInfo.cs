/*
 * Declares the contract for a user store: adding, updating, enabling and deleting users,
 * validating logins, changing either of a user's two passwords, reading users by name or index,
 * and checking a database server. Most operations return an int status, while CheckServer returns
 * a single Flags value.
 */
using System;


namespace AnsurUserManagement
{
    /// <summary>
    /// Members have no explicit values, so they are numbered 0 to 5 in declaration order, and
    /// reordering them changes the numbers that callers see.
    /// </summary>
    public enum Flags
    {
        SQLEXPRESS_NOT_INSTALLED_LOCALLY,
        DB_NOT_AVAILBLE_LOCALLY,
        SQLEXPRESS_NOT_INSTALLED_NETWORK,
        DB_NOT_AVAILABLE_NETWORK,
        DB_AVAILABLE,
        FAILURE
    }
    public interface IAnsurUserInfo
    {
        int AddUserDetails(string sUserName, string sLoginDataPassword, string sSignaturePaasword, byte bAuthorityLevel, byte bPasswordExpiryDuration, string sFirstName, string sLastName, string sUniqueid);
        int ChangeLoginPassword(string sUserName, string sLoginDataPassword);
        int ChangeSignaturePassword(string sUserName, string sSignatureDataPassword);
        int DeleteUser(string sUserName, byte bAuthorityLevel);
        int EnabledUser(string sUserName, bool fIsEnabled, byte bAuthorityLevel);
        int GetNoOfUsers();
        UserDetails GetUserInfoByIndex(int nIndex);
        int IsUserNameAlreadyExists(string sUserName);
        int UpdateUserDetails(string sUserName, string sLoginDataPassword, string sSignatureDataPassword, byte bAuthorityLevel, byte bPasswordExpiryDuration, string sFirstName, string sLastName);
        int ValidateUser(string sUserName, string sLoginDatapassword);
        UserDetails GetUserDetails(string sUserName);
        int CleanUpDatabase();
        /// <summary>
        /// The connection timeout is a byte, so it can be at most 255.
        /// </summary>
        Flags CheckServer(string sIPAddress, string sServerName, string sDataBaseName, string sUID, string sPwd, byte bConnectionTimeOut);

    }
}
