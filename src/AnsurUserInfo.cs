/*
 * Manages the UserDetails table of a SQL Server database: it finds a reachable server and
 * database, adds, updates, enables, deletes, validates and lists users, and can reset the table to
 * one default administrator. CheckServer must run first, because it is the only code that fills
 * msConnectionString. While that field is empty, every public data method skips the database and
 * returns its default result. Each data method opens its own connection, usually looks the user up
 * by name, reuses the same SqlCommand for the write, and turns any exception into a return code.
 * Passwords are stored shifted by EncryptPassword and read back through DecryptPassword.
 */
#region Using Directives
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net.NetworkInformation;
using System.Net;
using System.Globalization;
using System.Threading;
using System.Runtime.InteropServices;
using System.Management;
using System.Text;
#endregion

namespace AnsurUserManagement
{
    /// <summary>
    /// With ClassInterfaceType.None, no class interface is generated, so COM clients reach this
    /// class only through IAnsurUserInfo.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class AnsurUserInfo : IAnsurUserInfo
    {
        /// <summary>
        /// Connection string shared by every method. CheckServer rebuilds it and leaves it empty
        /// when no server or database was found, and an empty value makes the data methods skip all
        /// database work.
        /// </summary>
        string msConnectionString = string.Empty;
        // code page of the varchar columns that hold the passwords
        private static readonly Encoding PasswordEncoding = CodePagesEncodingProvider.Instance.GetEncoding(1252);

        /// <summary>
        /// AddUserDetails Method: This method is used to add the user details to the user details table
        /// 
        /// Returns:
        /// -1        -> when an exception occur while adding record to the user information table
        /// 0         -> when the username is already in table
        /// 1         -> when the record is successfully added to the table
        /// 
        /// Method: AddUserDetails(String UserName,String LoginPassword,String SignaturePaasword,Byte AuthorityLevel,
        /// Byte PasswordExpiryDuration,String firstname, String lastname,String Uniqueid)
        /// 
        /// Parameters:
        /// UserName               -> User Name to be stored in the database table
        /// LoginPassword          -> Login Password to be stored in the database table            
        /// SignaturePaasword      -> Signature Password to be stored in the database table    
        /// AuthorityLevel         -> User authority level to be stored in the database table (1 -> Administrator)
        /// PasswordExpiryDuration -> duration in months in which the user has to change his password with which he is logging in
        /// firstname              -> user's firstname
        /// lastname               -> user's lastname 
        /// Uniqueid               -> User's id like employee id
        /// </summary>
        /// <param name="Username"></param>
        /// <param name="LoginDataPassword"></param>
        /// <param name="SignaturePaasword"></param>
        /// <param name="AuthorityLevel"></param>
        /// <param name="PasswordExpiryDuration"></param>
        /// <param name="firstname"></param>
        /// <param name="lastname"></param>
        /// <param name="Uniqueid"></param>
        /// <returns></returns>
           public int AddUserDetails(string Username, string LoginDataPassword, string SignaturePaasword, Byte AuthorityLevel, Byte PasswordExpiryDuration,
            string firstname, string lastname, string Uniqueid)
           {
               // Stays 0 when no connection string is set, so that case returns the same value as
               // a duplicate user name.
               int AddUserDetails = 0;

               if (!string.IsNullOrEmpty(this.msConnectionString))
               {
                   using (SqlConnection cn = new SqlConnection(msConnectionString))
                   {
                       // Both passwords are shifted before any query, so the stored columns never
                       // hold the text as given; a null or empty password passes through
                       // unchanged.
                       string EncryptedLoginPassword = EncryptPassword(LoginDataPassword);
                       string EncryptedSignaturePaasword = EncryptPassword(SignaturePaasword);

                       // One command serves first as the duplicate lookup and later as the INSERT.
                       // No COLLATE clause is given, so whether the name match ignores case
                       // depends on the column collation.
                       using (SqlCommand cmdSelect = new SqlCommand("select Username from UserDetails where Username=@SelectUserName ", cn))
                       {
                           // A null user name is sent as an empty string so the lookup still runs;
                           // the INSERT later uses the raw Username value.
                           cmdSelect.Parameters.Add("@SelectUserName", SqlDbType.VarChar).Value = Username ?? string.Empty;
                           SqlDataAdapter da = new SqlDataAdapter(cmdSelect);
                           DataTable dtSelect = new DataTable();
                           try
                           {
                               // Fill opens the closed connection for the lookup and closes it
                               // again, which is why cn.Open is called explicitly before the
                               // INSERT.
                               da.Fill(dtSelect);
                               if (dtSelect.Rows.Count > 0)
                               {
                                   AddUserDetails = 0;//username already in table
                               }
                               else
                               {
                                   // Switching CommandText keeps @SelectUserName in the parameter
                                   // collection; it is sent along but not referenced by the
                                   // INSERT.
                                   cmdSelect.CommandText = "INSERT INTO UserDetails(UserName,LoginPassword,SignaturePassword,AuthorityLevel,PasswordExpiryDuration,FirstName,LastName,UniqueID,LoginPasswordChangeDate,SignaturePasswordChangeDate,LoginPasswordChanged,SignaturePasswordChanged,IsEnabled) VALUES(@UserName,@LoginPassword,@SignaturePassword,@AuthorityLevel,@PasswordExpiryDuration,@FirstName,@LastName,@UniqueID,@LoginPasswordChangeDate,@SignaturePasswordChangeDate,@LoginPasswordChanged,@SignaturePasswordChanged,@IsEnabled)";
                                   cmdSelect.Parameters.Add("@UserName", SqlDbType.VarChar);
                                   cmdSelect.Parameters.Add("@LoginPassword", SqlDbType.VarChar);
                                   cmdSelect.Parameters.Add("@SignaturePassword", SqlDbType.VarChar);
                                   cmdSelect.Parameters.Add("@AuthorityLevel", SqlDbType.Int);
                                   cmdSelect.Parameters.Add("@PasswordExpiryDuration", SqlDbType.Int);
                                   cmdSelect.Parameters.Add("@FirstName", SqlDbType.VarChar);
                                   cmdSelect.Parameters.Add("@LastName", SqlDbType.VarChar);
                                   cmdSelect.Parameters.Add("@UniqueID", SqlDbType.VarChar);
                                   cmdSelect.Parameters.Add("@LoginPasswordChangeDate", SqlDbType.DateTime);
                                   cmdSelect.Parameters.Add("@SignaturePasswordChangeDate", SqlDbType.DateTime);
                                   cmdSelect.Parameters.Add("@LoginPasswordChanged", SqlDbType.Bit);
                                   cmdSelect.Parameters.Add("@SignaturePasswordChanged", SqlDbType.Bit);
                                   cmdSelect.Parameters.Add("@IsEnabled", SqlDbType.Bit);

                                   cmdSelect.Parameters["@UserName"].Value = Username;
                                   cmdSelect.Parameters["@LoginPassword"].Value = EncryptedLoginPassword;
                                   cmdSelect.Parameters["@SignaturePassword"].Value = EncryptedSignaturePaasword;
                                   cmdSelect.Parameters["@AuthorityLevel"].Value = AuthorityLevel;
                                   cmdSelect.Parameters["@PasswordExpiryDuration"].Value = PasswordExpiryDuration;
                                   cmdSelect.Parameters["@FirstName"].Value = firstname;
                                   cmdSelect.Parameters["@LastName"].Value = lastname;
                                   cmdSelect.Parameters["@UniqueID"].Value = Uniqueid;                                                                  
                                   // A new user starts with both change dates at the current local
                                   // time, both changed flags at 1 and the account enabled.
                                   cmdSelect.Parameters["@LoginPasswordChangeDate"].Value = DateTime.Now;
                                   cmdSelect.Parameters["@SignaturePasswordChangeDate"].Value = DateTime.Now;
                                   cmdSelect.Parameters["@LoginPasswordChanged"].Value = 1;
                                   cmdSelect.Parameters["@SignaturePasswordChanged"].Value = 1;
                                   cmdSelect.Parameters["@IsEnabled"].Value = 1;

                                   cn.Open();
                                   cmdSelect.ExecuteNonQuery();
                                   AddUserDetails = 1;//record added successfully
                               }
                           }
                           catch
                           {
                               // Any exception from the lookup, the connection or the INSERT ends
                               // as -1.
                               AddUserDetails = -1;
                           }
                           finally
                           {
                               // The adapter and table are disposed here; the command and
                               // connection are disposed by their using blocks.
                               dtSelect.Dispose();
                               da.Dispose();
                           }
                       }
                   }
               }
               return AddUserDetails;
           }

        /// <summary>
        /// Checks that a database named exactly DBName is listed in master's sysdatabases,
        /// connecting with msConnectionString plus an appended timeout. Example: a timeout of 5
        /// adds ";connection timeout=5;". Only this probe uses the caller's timeout; the stored
        /// connection string is not changed.
        /// </summary>
        private bool IsDataBaseAvailable(string DBName, byte bConnectionTimeOut)
        {
            bool DbAvailable = false;

            if (!string.IsNullOrEmpty(this.msConnectionString))
            {
                // USE [master] runs the lookup in master, where sysdatabases lists every database
                // on the instance.
                string DBCommand = "USE [master] Select name from sysdatabases where name=@DBName";
                using (SqlConnection sqlconn = new SqlConnection(msConnectionString + ";connection timeout=" + bConnectionTimeOut + ";"))
                {
                    using (SqlCommand sqlComm = new SqlCommand(DBCommand, sqlconn))
                    {
                        sqlComm.Parameters.Add("@DBName", SqlDbType.NVarChar).Value = DBName ?? string.Empty;
                        SqlDataReader sqlDataRdr = null;
                        try
                        {
                            sqlconn.Open();
                            sqlDataRdr = sqlComm.ExecuteReader();
                            if (sqlDataRdr.Read())
                            {
                                // The returned name is compared with == (ordinal, case-sensitive),
                                // so a database stored under different casing counts as
                                // unavailable.
                                if (sqlDataRdr.GetValue(0).ToString() == DBName)
                                {
                                    DbAvailable = true;
                                }
                                sqlDataRdr.Close();
                            }
                        }
                        catch
                        {
                            // Login, timeout and query errors all count as "not available" rather
                            // than propagating to CheckServer.
                            DbAvailable = false;
                        }
                    }
                }
            }
            return DbAvailable;
        }

        /// <summary>
        /// Sends one ICMP echo to a literal IP address and returns true only on IPStatus.Success;
        /// timeOut is in milliseconds. IPAddress.Parse throws on a host name and the catch turns
        /// that into false, which is why CheckServer resolves names to an address before calling
        /// this.
        /// </summary>
        private bool Ping(string ipAddressString, int timeOut)
        {
            bool bPingResult = false;
            using (Ping objPing = new Ping())
            {
                try
                {
                    IPAddress ipAddress = IPAddress.Parse(ipAddressString);
                    // Send waits up to timeOut milliseconds; any status other than Success, such
                    // as TimedOut, leaves the result false.
                    PingReply PingReply = objPing.Send(ipAddress, timeOut);
                    if (PingReply.Status == IPStatus.Success)
                    {
                        bPingResult = true;
                    }
                }
                catch
                {
                    bPingResult = false;
                }
            }
            return bPingResult;
        }

        /// <summary>
        /// Asks WMI's SQL Server ComputerManagement namespace whether this machine has a database
        /// engine service (SQLServiceType = 1) named MSSQL$ followed by the instance name. Example:
        /// instance SQLEXPRESS gives the service name MSSQL$SQLEXPRESS. The method never throws: a
        /// missing namespace, a WMI error or no match all return false.
        /// </summary>
        private bool isExpressInstalled(string sqlInstance)
        {
            String serviceName = "MSSQL$" + sqlInstance;
            try
            {
                // Backslashes and single quotes in the service name are escaped before it goes
                // into the WQL string literal. The property filter on SKUNAME or SPLEVEL keeps the
                // result to a few rows per matching service.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\Microsoft\\SqlServer\\ComputerManagement",
                    "select * from SqlServiceAdvancedProperty where SQLServiceType = 1 and ServiceName = '"
                    + serviceName.Replace("\\", "\\\\").Replace("'", "\\'") + "' and (PropertyName = 'SKUNAME' or PropertyName = 'SPLEVEL')");

                // Get runs the query here; the loop below calls Get again, so the WMI query is
                // executed a second time.
                if (searcher.Get().Count == 0)
                {
                    return false;
                }

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // ServiceName is compared case-insensitively, so a service reported as
                    // mssql$sqlexpress still matches.
                    if (queryObj["ServiceName"].ToString().Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                    { return true; }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first address the DNS lookup of this machine's host name yields; the
        /// resolver decides whether that is IPv4 or IPv6. An empty address list makes the indexer
        /// throw, and nothing here catches it.
        /// </summary>
        private string GetLocalIpAddress()
        {
            string strHostName = Dns.GetHostName();
            string ipLocal = Dns.GetHostEntry(strHostName).AddressList[0].ToString();
            return ipLocal;
        }

        /// <summary>
        /// Decides whether the server is this machine or a remote host, checks the named instance
        /// and database, and sets msConnectionString only when the database is found. Locally, the
        /// instance is checked through WMI and reached as .\instance. Remotely, the host is
        /// resolved, pinged with bConnectionTimeOut seconds, then reached as address\instance. Any
        /// exception, including a failed DNS lookup, yields Flags.FAILURE.
        /// </summary>
        public Flags CheckServer(string sIPAddress, string sServerName, string sDataBaseName, String sUID, String sPwd, byte bConnectionTimeOut)
        {
            Flags bRetValue = Flags.FAILURE;
            string ipAddrLocal = string.Empty;
            string sLocalMachineName = string.Empty;
            // Clearing first means a failed check disables all data methods, even if an earlier
            // call had found a database.
            msConnectionString = string.Empty;

            try
            {
                sLocalMachineName = Dns.GetHostName();
                // Only the first address of the local host entry is compared, so a machine with
                // several addresses counts as local only when the caller passes that particular
                // address or the machine name.
                ipAddrLocal = Dns.GetHostEntry(sLocalMachineName).AddressList[0].ToString();
                if ((String.Compare(ipAddrLocal, "127.0.0.1", true) == 0) ||
                    (String.Compare(ipAddrLocal, sIPAddress, true) == 0) || (String.Compare(sLocalMachineName, sIPAddress, true) == 0))
                {
                    // sServerName is treated as the instance name in both branches; the local
                    // branch checks it through WMI before any SQL connection is tried.
                    if (isExpressInstalled(sServerName))
                    {
                        // SqlConnectionStringBuilder puts the user ID and password into valid
                        // connection-string syntax; the data source .\name addresses the named
                        // instance on this machine.
                        msConnectionString = new SqlConnectionStringBuilder { DataSource = ".\\" + sServerName, InitialCatalog = sDataBaseName, UserID = sUID, Password = sPwd }.ConnectionString;
                        if (IsDataBaseAvailable(sDataBaseName, bConnectionTimeOut))
                        {
                            bRetValue = Flags.DB_AVAILABLE;
                        }
                        else
                        {
                            // Cleared again so the data methods stay disabled when the instance
                            // answers but the database is missing or the login fails.
                            msConnectionString = string.Empty;
                            bRetValue = Flags.DB_NOT_AVAILBLE_LOCALLY;
                        }
                    }
                    else
                    {
                        // The local branch never pings; a missing WMI entry alone produces this
                        // result.
                        bRetValue = Flags.SQLEXPRESS_NOT_INSTALLED_LOCALLY;
                    }
                }
                else
                {
                    // Example: bConnectionTimeOut 3 gives a 3000 ms ping timeout, and the same
                    // byte becomes the SQL connection timeout of 3 seconds.
                    int iTimeOut = 1000 * bConnectionTimeOut;
                    // A host name or address string is resolved to its first listed address, so
                    // Ping always receives a literal IP; an unknown name throws and the method
                    // returns FAILURE.
                    sIPAddress = Dns.GetHostEntry(sIPAddress).AddressList[0].ToString();
                    // A failed ping has no else branch, so the result stays FAILURE and
                    // msConnectionString stays empty; a host that drops ICMP is treated as
                    // unreachable.
                    if (Ping(sIPAddress, iTimeOut))
                    {
                        // The remote data source joins the resolved address and the instance name
                        // as address\instance.
                        msConnectionString = new SqlConnectionStringBuilder { DataSource = sIPAddress + "\\" + sServerName, InitialCatalog = sDataBaseName, UserID = sUID, Password = sPwd }.ConnectionString;
                        if (IsDataBaseAvailable(sDataBaseName, bConnectionTimeOut))
                        {
                            bRetValue = Flags.DB_AVAILABLE;
                        }
                        else
                        {
                            msConnectionString = string.Empty;
                            bRetValue = Flags.DB_NOT_AVAILABLE_NETWORK;
                        }
                    }
                }
            }
            catch
            {

            }
           return bRetValue;
        }        

        /// <summary>
        /// Adds 4 to every byte of the code-page-1252 form of the password and decodes the bytes
        /// back to a string; that string is what the LoginPassword and SignaturePassword columns
        /// hold. Example: 'A' (65) becomes 'E' (69). The byte cast wraps, so 252 becomes 0. Null
        /// and empty strings are returned as given.
        /// </summary>
        private static string EncryptPassword (string strPassword)
        {
            if (string.IsNullOrEmpty(strPassword) == false)
	        {
		        byte[] EncryptedPwd = PasswordEncoding.GetBytes(strPassword);
                for (int i = 0; i < EncryptedPwd.Length; i++)
                {
                    EncryptedPwd[i] = (byte)(EncryptedPwd[i] + 4);
                }
                // GetString maps each shifted byte back to one character, so the stored text has
                // one character per input character.
                strPassword = PasswordEncoding.GetString(EncryptedPwd);
	        }

            return strPassword;
        }
        ///password is decrypted
        private static string DecryptPassword(string strPassword)
        {
            // Exact inverse of EncryptPassword: subtracting 4 from each byte restores the
            // original, so 'E' (69) goes back to 'A' (65) and a stored 0 wraps back to 252.
            // ValidateUser, UpdateUserDetails and both user getters read passwords through here.
            if (string.IsNullOrEmpty(strPassword) == false)
            {
                byte[] DecryptedPwd = PasswordEncoding.GetBytes(strPassword);
                for (int i = 0; i < DecryptedPwd.Length; i++)
                {
                    DecryptedPwd[i] = (byte)(DecryptedPwd[i] - 4);
                }
                strPassword = PasswordEncoding.GetString(DecryptedPwd);
            }
            return strPassword;
        }


        /// <summary>
        /// UpdateUserDetails Method: This method is used to update a username with LoginPassword, Signaturepassword,
        /// AuthorityLevel, PasswordExpiryDuration based on the username given in records
        /// 
        /// Returns:
        /// 0     -> When the username is not found in table or updation is not done;
        /// 1     -> when the record is successfully updated
        /// -1    -> when error occured while updating to database
        /// 
        /// Method: UpdateUserDetails(string UserName,string LoginPassword,string SignaturePassword
        /// ,byte AuthorityLevel,byte PasswordExpiryDuration,string FirstName,string Lastname)
        /// 
        /// Parameter:
        /// UserName              -> User Name given in the records to be used for updation
        /// LoginPassword         -> Login Password to be stored in the database table            
        /// SignaturePassword     -> Signature Password to be stored in the database table    
        /// AuthorityLevel        -> User authority level to be stored in the database table
        /// PasswordExpiryDurTion -> duration in months in which the user has to change his password with which he is logging in        
        /// FirstName             -> user's firstname to be stored in the database table
        /// LastName              -> user's lastname to be stored in the database table  
        /// </summary>
        /// <param name="UserName"></param>
        /// <param name="LoginPassword"></param>
        /// <param name="SignaturePassword"></param>
        /// <param name="AuthorityLevel"></param>
        /// <param name="PasswordExpiryDuration"></param>
        /// <param name="FirstName"></param>
        /// <param name="Lastname"></param>
        /// <returns></returns>
        public int UpdateUserDetails(string UserName, string LoginPassword, string SignaturePassword, Byte AuthorityLevel,
            Byte PasswordExpiryDuration, String FirstName, String Lastname)
           {
               // 0 is also the result when the user is missing, when the last-administrator rule
               // blocks the change, or when no connection string is set; only a completed UPDATE
               // gives 1.
               int UpdateUserDetails = 0;

               if (!string.IsNullOrEmpty(this.msConnectionString))
               {
                   using (SqlConnection cn = new SqlConnection(msConnectionString))
                   {
                       // The lookup fetches the stored passwords and authority level so the update
                       // can tell which passwords really changed and whether an administrator is
                       // being demoted.
                       using (SqlCommand cmdSelect = new SqlCommand("select Username,LoginPassword,SignaturePassword,AuthorityLevel " +
                           "from UserDetails where Username =@SelectUserName", cn))
                       {
                           cmdSelect.Parameters.Add("@SelectUserName", SqlDbType.VarChar).Value = UserName ?? string.Empty;
                           SqlDataReader dtrSelect = null;
                           try
                           {
                               string OldLoginPassword = string.Empty;
                               string OldSignaturePassword = string.Empty;
                               string Command = string.Empty;
                               bool LPasswordChange = false;
                               bool SPasswordChange = false;
                               int OldAuthority = 0;
                               string strLoginPassword = string.Empty;
                               string strSignaturePassword = string.Empty;       

                               cn.Open();
                               {                            
                                   // ExecuteReader needs the connection opened just above; unlike
                                   // the adapters used elsewhere, it does not open the connection
                                   // itself.
                                   dtrSelect = cmdSelect.ExecuteReader();
                                   {
                                       if (dtrSelect.HasRows)
                                       {
                                           // If several rows share the name, the values of the
                                           // last row read are kept.
                                           while (dtrSelect.Read())
                                           {
                                               OldLoginPassword = DecryptPassword(dtrSelect["LoginPassword"].ToString());
                                               OldSignaturePassword = DecryptPassword(dtrSelect["SignaturePassword"].ToString());
                                               OldAuthority = Convert.ToInt32(dtrSelect["AuthorityLevel"]);
                                           }
                                           // The reader must be closed before ExecuteNonQuery
                                           // reuses this connection; running a command while a
                                           // reader is open on the connection would throw.
                                           dtrSelect.Close();

                                           // Example: with a single administrator being saved with
                                           // AuthorityLevel 2, OldAuthority is 1, AuthorityLevel
                                           // is not 1 and the count is 1, so nothing is written
                                           // and 0 is returned. GetNoOfAdministrators also counts
                                           // disabled administrators, and the 0 it returns on
                                           // error also blocks the demotion.
                                           if ((OldAuthority != 1) || (AuthorityLevel == 1) || (GetNoOfAdministrators() > 1)) ////if you are updating an old administrator's authority and if there is only one administrator his authority cannot be modified               
                                           {
                                               //checking the previous password with that of the new one
                                               if (LoginPassword != OldLoginPassword)
                                               {
                                                   LPasswordChange = true;// login password changed
                                               }
                                               if (SignaturePassword != OldSignaturePassword)
                                               {
                                                   SPasswordChange = true;  // signature password changed
                                               }

                                               ///encrypting the password before updating
                                               strLoginPassword = EncryptPassword(LoginPassword);
                                               // Both values are shifted even when unchanged; the
                                               // UPDATE variant chosen below decides which of them
                                               // is actually written.
                                               strSignaturePassword = EncryptPassword(SignaturePassword);

                                               // Every parameter is added for all four variants; a
                                               // statement that does not reference a parameter
                                               // ignores it, so one parameter set serves every
                                               // UPDATE.
                                               cmdSelect.Parameters.Add("@UserName", SqlDbType.VarChar);
                                               cmdSelect.Parameters.Add("@LoginPassword", SqlDbType.VarChar);
                                               cmdSelect.Parameters.Add("@SignaturePassword", SqlDbType.VarChar);
                                               cmdSelect.Parameters.Add("@AuthorityLevel", SqlDbType.Int);
                                               cmdSelect.Parameters.Add("@PasswordExpiryDuration", SqlDbType.Int);
                                               cmdSelect.Parameters.Add("@FirstName", SqlDbType.VarChar);
                                               cmdSelect.Parameters.Add("@LastName", SqlDbType.VarChar);
                                               cmdSelect.Parameters.Add("@LoginPasswordChangeDate", SqlDbType.DateTime);
                                               cmdSelect.Parameters.Add("@SignaturePasswordChangeDate", SqlDbType.DateTime);
                                               cmdSelect.Parameters.Add("@LoginPasswordChanged", SqlDbType.Bit);
                                               cmdSelect.Parameters.Add("@SignaturePasswordChanged", SqlDbType.Bit);
                                               cmdSelect.Parameters["@UserName"].Value = UserName;
                                               cmdSelect.Parameters["@LoginPassword"].Value = strLoginPassword;
                                               cmdSelect.Parameters["@SignaturePassword"].Value = strSignaturePassword;
                                               cmdSelect.Parameters["@AuthorityLevel"].Value = AuthorityLevel;
                                               cmdSelect.Parameters["@PasswordExpiryDuration"].Value = PasswordExpiryDuration;
                                               cmdSelect.Parameters["@FirstName"].Value = FirstName;
                                               cmdSelect.Parameters["@LastName"].Value = Lastname;
                                               cmdSelect.Parameters["@LoginPasswordChangeDate"].Value = DateTime.Now;
                                               cmdSelect.Parameters["@SignaturePasswordChangeDate"].Value = DateTime.Now;
                                               // An update through this method writes 1 into each
                                               // changed flag it touches, whereas
                                               // ChangeLoginPassword and ChangeSignaturePassword
                                               // write 0.
                                               cmdSelect.Parameters["@LoginPasswordChanged"].Value = 1;
                                               cmdSelect.Parameters["@SignaturePasswordChanged"].Value = 1;
                                               //updating password change date and other corresponding parameters only if the password has been changed
                                               if ((LPasswordChange == true)&& (SPasswordChange == true))
                                               {
                                                   // Both passwords differ: both password columns, both
                                                   // change dates and both flags are written along with
                                                   // the profile fields.
                                                   Command = "Update UserDetails Set LoginPassword = @LoginPassword, SignaturePassword=@SignaturePassword,AuthorityLevel=@AuthorityLevel,PasswordExpiryDuration=@PasswordExpiryDuration,FirstName=@FirstName," +
                                                    "LastName=@LastName,SignaturePasswordChangeDate=@SignaturePasswordChangeDate,LoginPasswordChangeDate=@LoginPasswordChangeDate," +
                                                    "SignaturePasswordChanged=@SignaturePasswordChanged,LoginPasswordChanged=@LoginPasswordChanged where Username=@Username";
                                               }
                                               else if (LPasswordChange == true)
                                               {
                                                   // Only the login password differs: the signature
                                                   // password, its date and its flag keep their stored
                                                   // values.
                                                   Command = "Update UserDetails Set LoginPassword = @LoginPassword, AuthorityLevel=@AuthorityLevel,PasswordExpiryDuration=@PasswordExpiryDuration,FirstName=@FirstName," +
                                                    "LastName=@LastName,LoginPasswordChangeDate=@LoginPasswordChangeDate, LoginPasswordChanged=@LoginPasswordChanged where Username=@Username";
                                               
                                               }
                                               else if (SPasswordChange == true)
                                                {
                                                 // Only the signature password differs: the login
                                                 // password, its date and its flag keep their stored
                                                 // values.
                                                 Command = "Update UserDetails Set SignaturePassword=@SignaturePassword,AuthorityLevel=@AuthorityLevel,PasswordExpiryDuration=@PasswordExpiryDuration,FirstName=@FirstName,LastName=@LastName,SignaturePasswordChangeDate=@SignaturePasswordChangeDate," +
                                                     "SignaturePasswordChanged=@SignaturePasswordChanged where Username=@Username";
                                                }
                                               else
                                               {
                                                   // Neither password differs: the change dates and
                                                   // flags keep their stored values, so re-saving a
                                                   // user does not restart the expiry counts computed
                                                   // in the getters.
                                                   Command = "Update UserDetails Set AuthorityLevel=@AuthorityLevel, PasswordExpiryDuration=@PasswordExpiryDuration, FirstName=@FirstName, LastName=@LastName where Username=@Username";
                                               }

                                               cmdSelect.CommandText = Command;
                                               // The affected-row count is not checked; reaching
                                               // the next line is what yields 1.
                                               cmdSelect.ExecuteNonQuery();
                                               UpdateUserDetails = 1;//record updated successfully
                                           }
                                       }
                                   }
                               }
                           }
                           catch
                           {
                               // Errors from opening, reading or the UPDATE give -1.
                               UpdateUserDetails = -1;
                             
                           }
                           finally
                           {
                               // Closing here covers exceptions thrown while the reader was still
                               // open; on the normal path the reader was already closed above.
                               if (dtrSelect != null)
                                   dtrSelect.Close();
                           }
                       }
                   }
               }
               return UpdateUserDetails;
           }

        /// <summary>
        /// Counts rows with AuthorityLevel 1 on a fresh connection, regardless of IsEnabled.
        /// Returns 0 when no connection string is set or the query fails. Callers only allow
        /// removing or demoting an administrator when this is above 1, so a failed count blocks
        /// that change.
        /// </summary>
        private int GetNoOfAdministrators()
        {
            int ncountadmin = 0;
            if (!string.IsNullOrEmpty(this.msConnectionString))
            {
                using (SqlConnection cn = new SqlConnection(msConnectionString))
                {
                    using (SqlCommand cmdSelectCount = new SqlCommand("select Count(*) from UserDetails where AuthorityLevel=1 ", cn))
                    {
                        try
                        {
                            cn.Open();

                            // ExecuteScalar returns the single COUNT value, and Convert.ToInt32
                            // unboxes it into the result.
                            ncountadmin = Convert.ToInt32(cmdSelectCount.ExecuteScalar());
                        }
                        catch
                        {
                            ncountadmin = 0;
                        }
                    }
                }
            }
            return ncountadmin;
        }


        /// <summary>
        /// DeleteUser Method:This method is used to delete the records for give username
        /// 
        /// Returns:
        /// 0    -> when the username is not in table or no record is found for the username; Deletion fails
        /// 1    -> when the record is successfully deleted
        /// -1   -> when an exception occurs while deleting the user
        /// 
        /// Method:DeleteUser(String UserName,Byte AuthorityLevel)
        /// 
        /// Parameter:
        /// UserName       -> Username to be given for deletion 
        /// AuthorityLevel -> User authority level (whether admin or observer or engineer)
        /// </summary>
        /// <param name="UserName"></param>
        /// <param name="AuthorityLevel"></param>
        /// <returns></returns>
        public int DeleteUser(String UserName,Byte AuthorityLevel)
           {
               // 0 covers three cases: no connection string, no such user, and a blocked
               // administrator deletion.
               int DeleteRecord = 0;
               // Kept aside until the user is known to exist; it then replaces the lookup text on
               // the same command, so @UserName serves both statements.
               string cmdDelete = "Delete UserDetails where Username=@UserName";
               if (!string.IsNullOrEmpty(this.msConnectionString))
               {
                   using (SqlConnection cn = new SqlConnection(msConnectionString))
                   {
                       using (SqlCommand cmd = new SqlCommand("select Username from UserDetails where Username=@UserName ", cn))
                       {
                           cmd.Parameters.Add("@UserName", SqlDbType.VarChar).Value = UserName ?? string.Empty;
                           SqlDataAdapter da = new SqlDataAdapter(cmd);
                           DataTable dt = new DataTable();
                           try
                           {
                               // Fill opens and closes the connection by itself, so the explicit
                               // cn.Open below is needed for the DELETE.
                               da.Fill(dt);
                               if (dt.Rows.Count > 0)
                               {
                                   //if its not an admin or if you are deleting an admin and if there are more than one admin deletion takes place
                                   if ((AuthorityLevel != 1)||(GetNoOfAdministrators() > 1))
                                   {
                                       // The administrator test uses the AuthorityLevel argument,
                                       // not the level stored for the user, so the caller must
                                       // pass the user's real level for the last-administrator
                                       // rule to apply.
                                       cmd.CommandText = cmdDelete;
                                       cn.Open();
                                       cmd.ExecuteNonQuery();
                                       DeleteRecord = 1;//record deleted successfully
                                   }
                               }
                               else
                                   DeleteRecord = 0;//username not in table ie: no records found for the given username
                           }
                           catch
                           {
                               // -1 for any exception from the lookup or the DELETE.
                               DeleteRecord = -1;
                           }
                           finally
                           {
                               dt.Dispose();
                               da.Dispose();
                           }
                       }
                   }
               }
            return DeleteRecord;
        }


        /// <summary>
        /// ValidateUser Method: This method is used to validate a username with LoginPassword
        /// 
        /// Return:
        /// authority level -> when the password matches the given username and the user is enabled
        /// 0               -> when user is not authenticated or is disabled
        /// 
        /// Method:ValidateUser(String UserName,String LogindataPassword)
        /// 
        /// Parameters:
        /// UserName        -> User Name to be validated
        /// LogindataPassword -> Login Password to be validated
        /// </summary>
        /// <param name="UserName"></param>
        /// <param name="Loginpassword"></param>
        /// <returns></returns>
        public int ValidateUser(String UserName, String Loginpassword)
           {
               // Stays 0 on every failure path, so a successful login is shown only by a non-zero
               // value; a user whose stored authority level is 0 returns the same value as a
               // rejection.
               int iAuthorityLevel = 0;
               if (!string.IsNullOrEmpty(this.msConnectionString))           
               {          
                   using (SqlConnection cn = new SqlConnection(msConnectionString))
                   {
                       string strDBPassword = string.Empty;
                       bool isenabled = true;
                       // COLLATE SQL_Latin1_General_CP1_CS_AS makes this first lookup
                       // case-sensitive, so "Admin" does not find the user "admin".
                       using (SqlCommand cmd1 = new SqlCommand("select Username,LoginPassword from UserDetails where Username =@UserName COLLATE SQL_Latin1_General_CP1_CS_AS", cn))
                       {
                           cmd1.Parameters.Add("@UserName", SqlDbType.VarChar).Value = UserName ?? string.Empty;
                           SqlDataReader dtrSelect = null;
                           {                          
                               try
                               {
                                   cn.Open();
                                   dtrSelect = cmd1.ExecuteReader();
                                   {
                                       if (dtrSelect.HasRows == true)
                                       {
                                           // With several matching rows, the password of the last
                                           // one is kept.
                                           while (dtrSelect.Read())
                                           {
                                              // The stored text is un-shifted and then compared
                                              // with == below, so the password check is ordinal
                                              // and case-sensitive.
                                              strDBPassword = DecryptPassword(dtrSelect["LoginPassword"].ToString());
                                           }
                                           // Closed before the second query, which reuses this
                                           // connection and cannot run while the reader is open.
                                           dtrSelect.Close();

                                           if (strDBPassword == Loginpassword)
                                           {
                                               //If Username, password and enabled status matches the user is authenticated
                                               cmd1.CommandText = "select AuthorityLevel from UserDetails where Username=@UserName and LoginPassword=@LoginPassword and IsEnabled=@IsEnabled ";
                                               // The verified password is shifted again so it
                                               // matches the stored column text exactly. With
                                               // IsEnabled fixed to true, a disabled user returns
                                               // no row and the result stays 0.
                                               cmd1.Parameters.Add("@LoginPassword", SqlDbType.VarChar).Value = EncryptPassword(strDBPassword);
                                               cmd1.Parameters.Add("@IsEnabled", SqlDbType.Bit).Value = isenabled;
                                               // This second lookup has no COLLATE clause, so its
                                               // name match follows the column collation.
                                               SqlDataAdapter da = new SqlDataAdapter(cmd1);
                                               DataTable dt = new DataTable();
                                               try
                                               {
                                                   // Fill runs on the already open connection and
                                                   // leaves it open; the using block closes it.
                                                   da.Fill(dt);
                                                   if (dt.Rows.Count > 0)
                                                   {
                                                       // The first column of the first row is the
                                                       // AuthorityLevel; it is converted through its string
                                                       // form into the int that is returned, so a stored 1
                                                       // returns 1.
                                                       iAuthorityLevel = Convert.ToInt32(dt.Rows[0][0].ToString());
                                                   }
                                               }
                                               catch
                                               {
                                                   iAuthorityLevel = 0;
                                               }
                                               finally
                                               {
                                                   dt.Dispose();
                                                   da.Dispose();
                                               }
                                           }
                                           else
                                           {
                                               iAuthorityLevel = 0;
                                           }
                                       }
                                       else
                                       {
                                           iAuthorityLevel = 0;
                                       }
                                   }
                               }
                               catch
                               {
                                   iAuthorityLevel = 0;
                               }
                               finally
                               {
                                   if (dtrSelect != null)
                                       dtrSelect.Close();
                               }
                           }
                       }
                   }
               }
            return iAuthorityLevel;
        }
       
        /// <summary>
          /// IsusernameAlreadyExists Method: This method is used to check whether a username already Exists
          /// 
          /// Returns
          /// -1   -> when an error occurs while checking the username
          /// 0    -> when the username is not in table
          /// 1    -> when the Username already exists in table
          /// 
          /// Method:IsusernameAlreadyExists(String UserName)
          /// 
          /// Parameter:
          /// UserName -> username to be checked
          /// </summary>
          /// <param name="UserName"></param>
          /// <returns></returns>
       public int IsUserNameAlreadyExists(String UserName)
       {
           // 0 is returned both for an unknown name and when no connection string is set.
           int iUserNameExists = 0;

           if (!string.IsNullOrEmpty(this.msConnectionString))
           {
               using (SqlConnection cn = new SqlConnection(msConnectionString))
               {
                   // No COLLATE clause here, so unlike ValidateUser the match follows the column
                   // collation and may ignore case.
                   using (SqlCommand cmd = new SqlCommand("select Username from UserDetails where Username=@UserName", cn))
                   {
                       cmd.Parameters.Add("@UserName", SqlDbType.VarChar).Value = UserName ?? string.Empty;
                       SqlDataAdapter da = new SqlDataAdapter(cmd);
                       DataTable dt = new DataTable();

                       try
                       {
                           da.Fill(dt);
                           if (dt.Rows.Count > 0)
                           {
                               iUserNameExists = 1;
                           }
                           else
                           {
                               iUserNameExists = 0;
                           }
                       }
                       catch
                       {
                           iUserNameExists = -1;
                       }
                       finally
                       {
                           da.Dispose();
                           dt.Dispose();
                       }
                   }
               }
           }
           return iUserNameExists;
       }

       /// <summary>
       /// EnabledUser methods is used to enable or disable the user
       /// 
       /// Returns:
       /// -1  -> when the error occurs while disabling the user
       /// 0   -> when the user is not found (editing is not done)
       /// 1   -> when the user is successfully enabled or disabled
       /// 
       /// Method:EnabledUser(String UserName,Boolean IsEnabled,Byte AuthorityLevel)
       /// 
       /// Parameters:
       /// UserName       -> Username to be edited
       /// IsEnabled      -> to be updated in the table for the username given
       /// AuthorityLevel -> User authority level (whether admin or observer or engineer)
       /// </summary>
       /// <param name="UserName"></param>
       /// <param name="IsEnabled"></param>
       /// <param name="AuthorityLevel"></param>
       /// <returns></returns>
           public int EnabledUser(String UserName, Boolean isEnabled, Byte AuthorityLevel)
           {
               // 0 means no connection string, an unknown user, or a blocked change to an
               // administrator.
               int EnabledUser = 0;
               if (!string.IsNullOrEmpty(this.msConnectionString))           
               {
                   using (SqlConnection cn = new SqlConnection(msConnectionString))
                   {
                       using (SqlCommand cmd = new SqlCommand("select Username from UserDetails where Username=@UserName  ", cn))
                       {
                           cmd.Parameters.Add("@UserName", SqlDbType.VarChar).Value = UserName ?? string.Empty;
                           SqlDataAdapter da = new SqlDataAdapter(cmd);
                           DataTable dt = new DataTable();
                           try
                           {
                               da.Fill(dt);
                               if (dt.Rows.Count > 0)
                               {
                                   //if it is not an admin or if you are modifying an admin and if there are more than one admin enabled status modification takes place
                                   if ((AuthorityLevel != 1)||(GetNoOfAdministrators() > 1))
                                   {
                                           // As in DeleteUser, the administrator test uses the
                                           // AuthorityLevel argument, and the administrator count
                                           // includes disabled rows.
                                           cmd.CommandText = "Update UserDetails Set IsEnabled=@IsEnabled where Username=@UserName";
                                           // Enabling and disabling use the same statement; the
                                           // bool is sent as a bit, with true as 1.
                                           cmd.Parameters.Add("@IsEnabled", SqlDbType.Bit).Value = isEnabled;
                                           cn.Open();
                                           cmd.ExecuteNonQuery();
                                           EnabledUser = 1;//username found and successfully updated
                                   }
                               }
                           }
                           catch
                           {
                               EnabledUser = -1;
                           }
                           finally
                           {
                               da.Dispose();
                               dt.Dispose();
                           }
                       }
                   }
               }
            return EnabledUser;
        }


        /// <summary>
        /// if user is an engineer or obeserver he has the rights to change his login password so his login pwd change functin is called
        /// ChangeLoginPassword method is used to update the login password in the user details table
        /// 
        /// Returns:
        /// 0   -> no corresponding record found in table or user details table not available
        /// 1   -> record is successfully updated
        /// -1  -> when the error occurs while updating password to the database table
        /// 
        /// Method:ChangeLoginPassword(string UserName,string LogindataPassword)
        /// Parameters:
        /// UserName              -> UserName which corresponds to the role/privilege
        /// LogindataPassword    -> Password given in the records
        /// </summary>
        /// <param name="UserName"></param>
        /// <param name="LogindataPassword"></param>
        /// <returns></returns>
        public int ChangeLoginPassword(String UserName, String LogindataPassword)
           {
               // 0 when no connection string is set or the user does not exist.
               int Passwordupdated = 0;
               if (!string.IsNullOrEmpty(this.msConnectionString))
               {
                   using (SqlConnection cn = new SqlConnection(msConnectionString))
                   {
                       // The new password is shifted before the lookup; a null or empty value is
                       // stored as given.
                       string strLogindata = EncryptPassword(LogindataPassword);
                       // This sets the calling thread's culture to en-US, and it stays set after
                       // the method returns, affecting later formatting on that thread.
                       Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                       using (SqlCommand cmdSelect = new SqlCommand("select Username,LoginPassword from UserDetails where Username=@SelectUserName", cn))
                       {
                           cmdSelect.Parameters.Add("@SelectUserName", SqlDbType.VarChar).Value = UserName ?? string.Empty;
                           SqlDataAdapter da = new SqlDataAdapter(cmdSelect);
                           DataTable dtSelect = new DataTable();
                           try
                           {
                               da.Fill(dtSelect);
                               if (dtSelect.Rows.Count > 0)
                               {
                                   // The UPDATE parameters are added to the lookup command, which
                                   // still carries @SelectUserName unused.
                                   cmdSelect.Parameters.Add("@UserName", SqlDbType.VarChar);
                                   cmdSelect.Parameters.Add("@LoginPassword", SqlDbType.VarChar);
                                   cmdSelect.Parameters.Add("@LoginPasswordChangeDate", SqlDbType.DateTime);
                                   cmdSelect.Parameters.Add("@LoginPasswordChanged", SqlDbType.Bit);
                                   cmdSelect.Parameters["@UserName"].Value = UserName;
                                   cmdSelect.Parameters["@LoginPassword"].Value = strLogindata;
                                   cmdSelect.Parameters["@LoginPasswordChangeDate"].Value = DateTime.Now;
                                   // This writes 0 into LoginPasswordChanged, while AddUserDetails
                                   // and UpdateUserDetails write 1. The new change date restarts
                                   // the login expiry count computed in the getters.
                                   cmdSelect.Parameters["@LoginPasswordChanged"].Value = 0;
                                   cmdSelect.CommandText = "Update UserDetails Set LoginPassword=@LoginPassword, LoginPasswordChangeDate=@LoginPasswordChangeDate, LoginPasswordChanged=@LoginPasswordChanged  where Username=@UserName";
                                   // Fill has closed the connection again, so it is reopened for
                                   // the UPDATE.
                                   cn.Open();
                                   cmdSelect.ExecuteNonQuery();
                                   Passwordupdated = 1;// record found and updated successfully
                               }
                           }
                           catch
                           {
                               // -1 for any exception from the lookup or the UPDATE.
                               Passwordupdated = -1;
                           }
                           finally
                           {
                               da.Dispose();
                               dtSelect.Dispose();
                           }
                       }
                   }
               }
               return Passwordupdated;
           }


        /// <summary>
          /// if user is an engineer or obeserver he has the rights to change his signauture password so his signature pwd change functin is called
          /// ChangeSignaturePassword method is used to update the signature password in the user details table
          /// 
          /// Returns:
          /// 0   -> no corresponding record found in table or user details table not available
          /// 1   -> record is successfully updated
          /// -1  -> when the error occurs while updating password to the database table
          /// 
          /// Method:ChangeSignaturePassword(string UserName,string SignatureDataPassword)
          
          /// Parameter:
          /// UserName              -> UserName which corresponds to the role/privilege
          /// SignatureDataPassword -> Password given in the records
          /// </summary>
          /// <param name="UserName"></param>
          /// <param name="SignatureDataPassword"></param>
          /// <returns></returns>
       public int ChangeSignaturePassword(String UserName, String SignatureDataPassword)
       {
           // Same flow and return codes as ChangeLoginPassword, applied to the signature password
           // columns.
           int Passwordupdated = 0;
           if (!string.IsNullOrEmpty(this.msConnectionString))
           {
               using (SqlConnection cn = new SqlConnection(msConnectionString))
               {
                   string strSigndata = EncryptPassword(SignatureDataPassword);
                   using (SqlCommand cmdSelect = new SqlCommand("select Username,SignaturePassword from UserDetails where Username=@SelectUserName", cn))
                   {
                       cmdSelect.Parameters.Add("@SelectUserName", SqlDbType.VarChar).Value = UserName ?? string.Empty;
                       SqlDataAdapter da = new SqlDataAdapter(cmdSelect);
                       DataTable dtSelect = new DataTable();
                       try
                       {
                           // Here the thread culture is switched inside the try, after the
                           // password is shifted; as in ChangeLoginPassword, it stays set for the
                           // calling thread.
                           Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                           da.Fill(dtSelect);
                           if (dtSelect.Rows.Count > 0)
                           {
                               cmdSelect.Parameters.Add("@UserName", SqlDbType.VarChar);
                               cmdSelect.Parameters.Add("@SignaturePassword", SqlDbType.VarChar);
                               cmdSelect.Parameters.Add("@SignaturePasswordChangeDate", SqlDbType.DateTime);
                               cmdSelect.Parameters.Add("@SignaturePasswordChanged", SqlDbType.Bit);
                               cmdSelect.Parameters["@UserName"].Value = UserName;
                               cmdSelect.Parameters["@SignaturePassword"].Value = strSigndata;
                               cmdSelect.Parameters["@SignaturePasswordChangeDate"].Value = DateTime.Now;
                               // 0 is written here, unlike the 1 written by AddUserDetails and
                               // UpdateUserDetails. The fresh change date restarts the signature
                               // expiry count.
                               cmdSelect.Parameters["@SignaturePasswordChanged"].Value = 0;
                               cmdSelect.CommandText = "Update UserDetails Set SignaturePassword=@SignaturePassword, SignaturePasswordChangeDate=@SignaturePasswordChangeDate, SignaturePasswordChanged=@SignaturePasswordChanged  where Username=@UserName";
                               cn.Open();
                               cmdSelect.ExecuteNonQuery();
                               Passwordupdated = 1;// record found and updated successfully
                           }
                       }
                       catch
                       {
                           Passwordupdated = -1;
                       }
                       finally
                       {
                           dtSelect.Dispose();
                           da.Dispose();
                       }
                   }
               }
           }
           return Passwordupdated;
       }

       /// <summary>
       /// GetUserInfoByIndex method is used to get the user details using the index of the user in the GridView
       /// 
       /// Return:
       /// a structure containing the user details for a username given by the index given
       /// 
       /// Method:GetUserInfoByIndex(int Index)
       /// 
       /// Parameter:
       /// index -> index of the user record
       /// </summary>
       /// <param name="index"></param>
       /// <returns></returns>
        public UserDetails GetUserInfoByIndex(int index)
           {
               // The fields keep their defaults when no connection string is set or the index is
               // past the last row; after an exception, UserName and LoginPassword are set to null
               // explicitly.
               UserDetails userDetails = new UserDetails();
               if (!string.IsNullOrEmpty(this.msConnectionString))
               {
                   using (SqlConnection cn = new SqlConnection(msConnectionString))
                   {
                       // Reads every user row plus three computed columns: the login expiry date
                       // (change date plus PasswordExpiryDuration months) and the whole days from
                       // now until each password expires. Example: a two-month expiry with a
                       // change date 50 days ago gives roughly 10 days left; once the date passes,
                       // the value is negative. The query has no ORDER BY, so the row at an index
                       // follows the order SQL Server returns.
                       using (SqlCommand SelectCommand = new SqlCommand("select *,(dateadd(mm,PasswordExpiryDuration,LoginPasswordChangeDate)) AS expdateLoginPassword," +
                           "datediff(dd,getdate(),(dateadd(mm,PasswordExpiryDuration,LoginPasswordChangeDate))) AS ExpiryDurationLoginPassword," +
                           "datediff(dd,getdate(),(dateadd(mm,PasswordExpiryDuration,SignaturePasswordChangeDate))) AS ExpiryDurationSignaturePassword from UserDetails ", cn))
                       {
                           SqlDataAdapter da = new SqlDataAdapter(SelectCommand);
                           DataTable dtSelect = new DataTable();
                           try
                           {
                               da.Fill(dtSelect);
                               // Sets the calling thread's culture to en-US, which stays in effect
                               // after the call.
                               Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                               // The test only bounds the top: a negative index passes it,
                               // Rows[index] throws, and the catch returns a null UserName and
                               // LoginPassword. Example: with 3 users, indexes 0 to 2 fill the
                               // result and index 3 returns it unchanged.
                               if (index <= (dtSelect.Rows.Count - 1))//checking whether the obtained index is valid within the range of users or not
                               {
                                   DataRow drSelect = dtSelect.Rows[index];
                                   // The casts to string throw on a NULL column, and the catch
                                   // turns that into the null-name result.
                                   string strLoginPassword = DecryptPassword((string)drSelect["LoginPassword"]);
                                   string strSignaturePassword = DecryptPassword((string)drSelect["SignaturePassword"]);
                                   userDetails.UserName = (string)drSelect["UserName"];
                                   userDetails.LoginPassword = strLoginPassword;
                                   userDetails.SignaturePassword = strSignaturePassword;
                                   userDetails.firstName = (string)drSelect["FirstName"];
                                   userDetails.lastName = (string)drSelect["LastName"];
                                   userDetails.authorityLevel = Convert.ToByte(drSelect["AuthorityLevel"]);
                                   userDetails.uniqueId = (string)drSelect["UniqueID"];
                                   userDetails.passwordExpiration = Convert.ToByte(drSelect["PasswordExpiryDuration"]);
                                   DateTime dttemp = Convert.ToDateTime(drSelect["LoginPasswordChangeDate"]);
                                   // Each change date is split into day, month and year fields;
                                   // Day and Month always fit a byte and the year fits an Int16.
                                   userDetails.LoginPwdChangeDay = Convert.ToByte(dttemp.Day);
                                   userDetails.LoginPwdChangeMonth = Convert.ToByte(dttemp.Month);
                                   userDetails.LoginPwdChangeYear = Convert.ToInt16(dttemp.Year);
                                   dttemp = Convert.ToDateTime(drSelect["SignaturePasswordChangeDate"]);
                                   userDetails.SignPwdChangeDay = Convert.ToByte(dttemp.Day);
                                   userDetails.SignPwdChangeMonth = Convert.ToByte(dttemp.Month);
                                   userDetails.SignPwdChangeYear = Convert.ToInt16(dttemp.Year);
                                   userDetails.isEnabled = Convert.ToByte(drSelect["IsEnabled"]);
                                   userDetails.loginpasswordchanged = Convert.ToByte(drSelect["LoginPasswordChanged"]);
                                   userDetails.signaturepasswordChanged = Convert.ToByte(drSelect["SignaturePasswordChanged"]);
                                   // Days left go through Convert.ToInt16, so the datediff result
                                   // must lie within -32768 to 32767 or the whole read falls into
                                   // the catch.
                                   userDetails.daysLeftForLoginPasswordExpiry = Convert.ToInt16(drSelect["ExpiryDurationLoginPassword"]);
                                   userDetails.daysLeftForSignaturePasswordExpiry = Convert.ToInt16(drSelect["ExpiryDurationSignaturePassword"]);                               
                               }
                           }
                           catch
                           {
                               // Only these two fields are reset; fields assigned before the
                               // failure keep their values.
                               userDetails.UserName = null;
                               userDetails.LoginPassword = null;
                           }
                           finally
                           {
                               da.Dispose();
                               dtSelect.Dispose();
                           }                   
                       }
                   }
               }
               return userDetails;
           }

        /// <summary>
        /// GetNoOfUsers Method : This method is used to obtain the number of users present in the user details table
        /// 
        /// Returns:
        /// 0          -> When an error occurs while retrieving the number of users from the user details table
        /// no of users-> a integer value representing the total number of users available in the user details table
        /// 
        /// Method:GetNoOfUsers()
        /// </summary>
        /// <returns></returns>
        public int GetNoOfUsers()
           {
               // 0 stands alike for no connection string, an error or an empty table.
               int nousers = 0;
               if (!string.IsNullOrEmpty(this.msConnectionString))
               {
                   using (SqlConnection cn = new SqlConnection(msConnectionString))
                   {
                       using (SqlCommand cmdSelectCount = new SqlCommand("select Count(*) from UserDetails ", cn))
                       {
                           try
                           {
                               cn.Open();
                               nousers = Convert.ToInt32(cmdSelectCount.ExecuteScalar());
                           }
                           catch
                           {
                               nousers = 0;
                           }
                       }
                   }
               }
               return nousers;
           }

        /// <summary>
        /// GetUserDetails method is used to get the details of the user with the given UserName
        /// 
        /// Returns a structure containing the required user details
        /// 
        /// Method:GetUserDetails(string UserName)
        /// 
        /// Parameter: 
        /// UserName-> username of the user whose details are required
        /// </summary>
        /// <param name="UserName"></param>
        /// <returns>UserDetails userDetails</returns>
        public UserDetails GetUserDetails(string UserName)
           {
               // Fills the same fields as GetUserInfoByIndex, looked up by name; the default
               // result is returned when no row matches.
               UserDetails userDetails = new UserDetails();
               if (!string.IsNullOrEmpty(this.msConnectionString))
               {
                   using (SqlConnection cn = new SqlConnection(msConnectionString))
                   {
                       // Same query and computed expiry columns as GetUserInfoByIndex, restricted
                       // to one user name with no COLLATE clause.
                       using (SqlCommand cmdSelect = new SqlCommand("select *,(dateadd(mm,PasswordExpiryDuration,LoginPasswordChangeDate)) AS expdateLoginPassword," +
                           "datediff(dd,getdate(),(dateadd(mm,PasswordExpiryDuration,LoginPasswordChangeDate))) AS ExpiryDurationLoginPassword," +
                           "datediff(dd,getdate(),(dateadd(mm,PasswordExpiryDuration,SignaturePasswordChangeDate))) AS ExpiryDurationSignaturePassword from UserDetails where Username=@UserName", cn))
                       {
                           cmdSelect.Parameters.Add("@UserName", SqlDbType.VarChar).Value = UserName ?? string.Empty;
                           SqlDataReader dtrSelect = null;
                           try
                           {
                               cn.Open();
                               dtrSelect = cmdSelect.ExecuteReader();
                               {
                                   if (dtrSelect.HasRows)
                                   {
                                       // If several rows match, each overwrites the previous
                                       // values and the last row read is returned.
                                       while (dtrSelect.Read())
                                       {
                                           // The thread culture change persists for the caller, as
                                           // in the other methods that set it.
                                           Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                                           // Both passwords are un-shifted, so the caller receives
                                           // them in their original form.
                                           string strLoginPassword = DecryptPassword((string)dtrSelect["LoginPassword"]);
                                           string strSignaturePassword = DecryptPassword((string)dtrSelect["SignaturePassword"]);
                                           userDetails.UserName = (string)dtrSelect["UserName"];
                                           userDetails.LoginPassword = strLoginPassword;
                                           userDetails.SignaturePassword = strSignaturePassword;
                                           userDetails.firstName = (string)dtrSelect["FirstName"];
                                           userDetails.lastName = (string)dtrSelect["LastName"];
                                           userDetails.authorityLevel = Convert.ToByte(dtrSelect["AuthorityLevel"]);
                                           userDetails.uniqueId = (string)dtrSelect["UniqueID"];
                                           userDetails.passwordExpiration = Convert.ToByte(dtrSelect["PasswordExpiryDuration"]);
                                           DateTime dttemp = Convert.ToDateTime(dtrSelect["LoginPasswordChangeDate"]);
                                           userDetails.LoginPwdChangeDay = Convert.ToByte(dttemp.Day);
                                           userDetails.LoginPwdChangeMonth = Convert.ToByte(dttemp.Month);
                                           userDetails.LoginPwdChangeYear = Convert.ToInt16(dttemp.Year);
                                           dttemp = Convert.ToDateTime(dtrSelect["SignaturePasswordChangeDate"]);
                                           userDetails.SignPwdChangeDay = Convert.ToByte(dttemp.Day);
                                           userDetails.SignPwdChangeMonth = Convert.ToByte(dttemp.Month);
                                           userDetails.SignPwdChangeYear = Convert.ToInt16(dttemp.Year);
                                           userDetails.isEnabled = Convert.ToByte(dtrSelect["IsEnabled"]);
                                           userDetails.loginpasswordchanged = Convert.ToByte(dtrSelect["LoginPasswordChanged"]);
                                           userDetails.signaturepasswordChanged = Convert.ToByte(dtrSelect["SignaturePasswordChanged"]);
                                           userDetails.daysLeftForLoginPasswordExpiry = Convert.ToInt16(dtrSelect["ExpiryDurationLoginPassword"]);
                                           userDetails.daysLeftForSignaturePasswordExpiry = Convert.ToInt16(dtrSelect["ExpiryDurationSignaturePassword"]);                                       

                                       }
                                   }
                               }
                           }
                           catch
                           {
                               // Fields filled before the failure stay as they were; only UserName
                               // and LoginPassword are nulled.
                               userDetails.UserName = null;
                               userDetails.LoginPassword = null;
                           }
                           finally
                           {
                               if (dtrSelect != null)
                                   dtrSelect.Close();
                           }
                       }
                                   }
               }
               return userDetails;
           }

        /// <summary>
        /// CleanUpDatabase method is used to clean up the Datatabse i.e. all the user records will be deleted and a default user will be added to the user details table
        /// 
        /// Returns:
        /// -1  -> when the error occurs while clearing the tables present in user details table
        /// 0   -> when error occured while adding deault records to the user details table
        /// (not equal to 0)  -> returns the number of rows affected
        /// 
        /// Method:CleanUpDatabase()
        /// </summary>
        /// <returns></returns>
           public int CleanUpDatabase()
           {
               // Returns the INSERT's affected-row count, which is 1 when the default user is
               // added. Any exception in either step gives -1, and 0 remains only when no
               // connection string is set.
               int iAffectedrecords = 0;
               if (!string.IsNullOrEmpty(this.msConnectionString))
               {
                   using (SqlConnection cn = new SqlConnection(msConnectionString))
                   {
                       // TRUNCATE removes every user row. It runs through the adapter's Fill,
                       // which opens the connection, executes the statement and closes the
                       // connection again.
                       using (SqlCommand cmdSelect = new SqlCommand("Truncate Table UserDetails", cn))
                       {
                           SqlDataAdapter da = new SqlDataAdapter(cmdSelect);
                           DataTable dtSelect = new DataTable();
                           try
                           {
                               // If the truncate fails, nothing else runs; if it succeeds but the
                               // insert fails, the table is left empty.
                               da.Fill(dtSelect);

                               cmdSelect.CommandText = "INSERT INTO UserDetails(UserName,LoginPassword,SignaturePassword,AuthorityLevel,PasswordExpiryDuration,FirstName,LastName,UniqueID,LoginPasswordChangeDate,SignaturePasswordChangeDate,LoginPasswordChanged,SignaturePasswordChanged,IsEnabled) VALUES(@UserName,@LoginPassword,@SignaturePassword,@AuthorityLevel,@PasswordExpiryDuration,@FirstName,@LastName,@UniqueID,@LoginPasswordChangeDate,@SignaturePasswordChangeDate,@LoginPasswordChanged,@SignaturePasswordChanged,@IsEnabled)";
                               cmdSelect.Parameters.Add("@UserName", SqlDbType.VarChar);
                               cmdSelect.Parameters.Add("@LoginPassword", SqlDbType.VarChar);
                               cmdSelect.Parameters.Add("@SignaturePassword", SqlDbType.VarChar);
                               cmdSelect.Parameters.Add("@AuthorityLevel", SqlDbType.Int);
                               cmdSelect.Parameters.Add("@PasswordExpiryDuration", SqlDbType.Int);
                               cmdSelect.Parameters.Add("@FirstName", SqlDbType.VarChar);
                               cmdSelect.Parameters.Add("@LastName", SqlDbType.VarChar);
                               cmdSelect.Parameters.Add("@UniqueID", SqlDbType.VarChar);
                               cmdSelect.Parameters.Add("@LoginPasswordChangeDate", SqlDbType.DateTime);
                               cmdSelect.Parameters.Add("@SignaturePasswordChangeDate", SqlDbType.DateTime);
                               cmdSelect.Parameters.Add("@LoginPasswordChanged", SqlDbType.Bit);
                               cmdSelect.Parameters.Add("@SignaturePasswordChanged", SqlDbType.Bit);
                               cmdSelect.Parameters.Add("@IsEnabled", SqlDbType.Bit);
                               // The single reseeded row is an enabled administrator
                               // (AuthorityLevel 1) with a two-month expiry and both passwords
                               // shifted like any other, so GetNoOfAdministrators returns 1
                               // afterwards.
                               cmdSelect.Parameters["@UserName"].Value = "admin";
                               cmdSelect.Parameters["@LoginPassword"].Value = EncryptPassword("admin");
                               cmdSelect.Parameters["@SignaturePassword"].Value = EncryptPassword("sign");
                               cmdSelect.Parameters["@AuthorityLevel"].Value = 1;
                               cmdSelect.Parameters["@PasswordExpiryDuration"].Value = 2;
                               cmdSelect.Parameters["@FirstName"].Value = "Admin";
                               cmdSelect.Parameters["@LastName"].Value = "User";
                               cmdSelect.Parameters["@UniqueID"].Value = "ABC";
                               cmdSelect.Parameters["@LoginPasswordChangeDate"].Value = DateTime.Now;  
                               cmdSelect.Parameters["@SignaturePasswordChangeDate"].Value = DateTime.Now;
                               cmdSelect.Parameters["@LoginPasswordChanged"].Value = 1;
                               cmdSelect.Parameters["@SignaturePasswordChanged"].Value = 1;
                               cmdSelect.Parameters["@IsEnabled"].Value = 1;
                               cmdSelect.CommandText = "INSERT INTO UserDetails(UserName,LoginPassword,SignaturePassword,AuthorityLevel,PasswordExpiryDuration,FirstName,LastName,UniqueID,LoginPasswordChangeDate,SignaturePasswordChangeDate,LoginPasswordChanged,SignaturePasswordChanged,IsEnabled) VALUES(@UserName,@LoginPassword,@SignaturePassword,@AuthorityLevel,@PasswordExpiryDuration,@FirstName,@LastName,@UniqueID,@LoginPasswordChangeDate,@SignaturePasswordChangeDate,@LoginPasswordChanged,@SignaturePasswordChanged,@IsEnabled)";
                               // Fill closed the connection after the truncate, so it is opened
                               // again for the insert.
                               cn.Open();
                               iAffectedrecords = cmdSelect.ExecuteNonQuery();
                           }
                           catch
                           {
                               iAffectedrecords = -1;
                           }
                           finally
                           {
                               dtSelect.Dispose();
                               da.Dispose();
                           }
                       }
                   }
               }
               return iAffectedrecords;
           }

       
    }
}
