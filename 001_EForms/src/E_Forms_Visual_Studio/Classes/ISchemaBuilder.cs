using System.Linq;
using QuaraZo.EntityModels;

namespace E_Forms.Classes {
    /// <summary>
    /// Contract for a schema builder class. Schema builders have a standard set of options that dictate
    /// how the processes will be transformed into schema. 
    /// </summary>
    public interface ISchemaBuilder {
        /// <summary>
        /// Sets an option.
        /// </summary>
        /// <param name="option">Option name</param>
        /// <param name="setting">Option cvalue. Must be string because it comes from web service</param>
        void SetOption(string option, string setting);

        /// <summary>
        /// Executes a query to fetch the used forms and processes and create the schema builder
        /// </summary>
        /// <param name="process">The root process</param>
        void BuildProcessSchema(cf_bp_processes process);

        /// <summary>
        /// The end of the operations. This method creates a string with the schema as text
        /// </summary>
        void GenerateProcessSchema(cf_bp_processes process);
    }
}
