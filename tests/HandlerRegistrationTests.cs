/*
 * Finds the web project's Web.config by walking up from the test output folder. For each handler
 * registered under httpHandlers, it loads the type, checks that the type implements IHttpHandler,
 * and checks that the .ashx file at the handler's path declares the same class.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The handlers the web application's Web.config registers: each loads as an IHttpHandler and has its .ashx file, so routing leaves its path to it.</summary>
    public class HandlerRegistrationTests
    {
        [Fact]
        public void EveryRegisteredHandlerLoadsAndItsAshxNamesTheSameClass()
        {
            string web = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs one parent folder per pass until a folder holds 001_EForms/Web.config.
            while (!File.Exists(Path.Combine(web, "001_EForms", "Web.config")))
            {
                web = Path.GetDirectoryName(web.TrimEnd(Path.DirectorySeparatorChar));
            }
            web = Path.Combine(web, "001_EForms");
            var handlers = XDocument.Load(Path.Combine(web, "Web.config")).Descendants("httpHandlers").Elements("add").ToList();
            Assert.NotEmpty(handlers);
            foreach (XElement handler in handlers)
            {
                string typeName = handler.Attribute("type").Value;
                // Passing true makes Type.GetType throw when a registered type cannot be loaded,
                // instead of returning null.
                Assert.True(typeof(IHttpHandler).IsAssignableFrom(Type.GetType(typeName, true)), typeName);
                string ashx = File.ReadAllText(Path.Combine(web, handler.Attribute("path").Value));
                // The type attribute is assembly-qualified, so only the part before the first
                // comma is compared with the .ashx Class attribute.
                Assert.Equal(typeName.Split(',')[0], Regex.Match(ashx, "Class=\"([^\"]+)\"").Groups[1].Value);
            }
        }
    }
}
