/*
 * Plain holder for one role profile row: role id, lowered role name, role type and a
 * business_process_applied value, with no logic.
 */
using System;
using System.Data.SqlClient;
using System.Data.Common;


namespace E_Forms.Infrastructure.Security
{
    public class cf_v_role_profile
    {
        public Int32 role_id { get; set; }

        public String lowered_role_name { get; set; }

        public Int32 business_process_applied { get; set; }

        public String role_type { get; set; }
    }
}
