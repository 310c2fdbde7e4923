/*
 * Reads the sign-up settings from AppSettings once, through a lazily created single instance.
 * ValidateRegistration uses them to decide whether an email may register, querying each configured
 * database in turn. GenerateSID builds a Windows security identifier string from fixed bytes, UUID
 * and a user id.
 */
using E_Forms.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Security.Principal;

namespace E_Forms.Classes
{
    public class SignUpConfig
    {
        static SignUpConfig singleInstance = null;
        static readonly int LF_RID = 12246189;
        IList<SignUpFilter> filters;

        /// <summary>
        /// Reads keys SignUpFilterStrings, then SignUpFilterStrings1, SignUpFilterStrings2 and so
        /// on, and stops at the first key that is missing or empty. If keys 1 and 2 exist but 3
        /// does not, three entries are read. An entry that won't parse is skipped without ending
        /// the loop.
        /// </summary>
        private SignUpConfig()
        {
            // A missing EnableSignUp key counts as "false", so sign-up is off by default.
            IsSupported = Convert.ToBoolean(ConfigurationManager.AppSettings["EnableSignUp"] ?? "false");
            filters = new List<SignUpFilter>();
            var str = ConfigurationManager.AppSettings["SignUpFilterStrings"];
            int count = 1;
            while (!string.IsNullOrEmpty(str))
            {
                var filter = SignUpFilter.From(str);
                if (filter != null)
                {
                    filters.Add(filter);
                }
                str = ConfigurationManager.AppSettings["SignUpFilterStrings" + Convert.ToString(count++)];
            }
        }
        public string UUID { get; private set; }
        public bool IsSupported { get; private set; }

        /// <summary>
        /// Query user info with specified account email and add the info to account model
        /// </summary>
        /// <param name="accountInfo">Account info</param>
        /// <returns>True if the account is found in the UAD or false</returns>
        public bool ValidateRegistration(RegistrationModel accountInfo)
        {
            if (!IsSupported)
            {
                return false;
            }
            if (accountInfo == null || string.IsNullOrEmpty(accountInfo.Email))
            {
                return false;
            }
            // With no filters configured, any non-empty email is accepted.
            if (filters == null || filters.Count == 0)
            {
                return true;
            }
            foreach (var filter in filters)
            {
                using (var connection = new SqlConnection(filter.ConnectionString))
                {
                    // The email, with each single quote doubled, is put in place of {0} in the
                    // filter's SQL text.
                    using (var command = new SqlCommand(string.Format(filter.SQLStatement, accountInfo.Email.Replace("'", "''")), connection))
                    {
                        connection.Open();
                        using (var reader = command.ExecuteReader())
                        {
                            // The first row found decides: its first column becomes the account
                            // name and later filters aren't queried. Returns false only when no
                            // filter returns a row.
                            if (reader.Read())
                            {
                                accountInfo.Name = System.Convert.ToString(reader[0]);
                                return true;
                            }
                        }
                    }

                }
            }
            return false;
        }

        /// <summary>
        /// The first call creates the instance, so the settings are read once and later AppSettings
        /// changes aren't seen.
        /// </summary>
        public static SignUpConfig GetConfig()
        {
            if (singleInstance == null)
            {
                singleInstance = new SignUpConfig();
            }
            return singleInstance;
        }

        /// <summary>
        /// Generate sid for normal user
        /// </summary>
        /// <param name="id">User ID</param>
        /// <returns>SID</returns>
        public string GenerateSID(int id)
        {
            // Puts fixed header bytes, LF_RID, the 16 bytes of UUID and the 4 bytes of id in this
            // order, then lets SecurityIdentifier turn them into the string form.
            List<Byte> by = new List<byte>();
            by.Add(1);
            by.Add(6);
            by.AddRange(new byte[] { 0, 0, 0, 0, 0, 9 });
            by.AddRange(BitConverter.GetBytes(LF_RID));
            by.AddRange(new Guid(UUID).ToByteArray());
            by.AddRange(BitConverter.GetBytes(id));
            return new SecurityIdentifier(by.ToArray(), 0).Value;
        }

        private class SignUpFilter
        {
            public string ConnectionString;
            public string SQLStatement;

            /// <summary>
            /// Splits on ':' and takes part 0 as the connection string and part 1 as the SQL; any
            /// further parts are dropped, and fewer than two parts gives null.
            /// </summary>
            public static SignUpFilter From(string s)
            {
                var strs = s.Split(':');
                if (strs.Length >= 2)
                {
                    return new SignUpFilter
                    {
                        ConnectionString = strs[0],
                        SQLStatement = strs[1],
                    };
                }
                return null;
            }
        }
    }
}
