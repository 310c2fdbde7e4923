/*
 * Provides a static authentication registration hook whose body is empty.
 */
using E_Forms.Controllers;
using System.Web;

namespace E_Forms
{
    public class AuthConfig
    {
        public static void RegisterAuth()
        {
        }
    }
}
