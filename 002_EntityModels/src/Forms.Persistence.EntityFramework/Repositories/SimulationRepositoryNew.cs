/*
 * Stages simulation definitions and their configurations on the shared context: a definition goes
 * into the repository's own set, and its configurations go into simulation_configuration, linked
 * by sim_bp_def_id. None of the methods calls Save, so adds and removes wait for whoever saves the
 * context.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// Simulation definitions of business processes and the configurations (runs) made of them.
    /// </summary>
    public class SimulationRepositoryNew : BaseRepository<simulation_bp_definition>, ISimulationRepositoryNew
    {
        public SimulationRepositoryNew(IEntityContext appContext) : base(appContext)
        {
        }

        public void CreateNewSimulationDefinition(string sim_def)
        {
            Set.Add(new simulation_bp_definition { sim_def = sim_def });
        }

        /// <summary>
        /// sim_bp_def_id is not checked here against existing definitions; the dates and startby
        /// are stored as given.
        /// </summary>
        public void CreateNewSimulationConfiguration(int sim_bp_def_id, string sim_config, DateTime start_date, DateTime end_date, string startby)
        {
            Context.simulation_configuration.Add(new simulation_configuration
            {
                sim_bp_def_id = sim_bp_def_id,
                sim_config = sim_config,
                start_date = start_date,
                end_date = end_date,
                startby = startby
            });
        }

        /// <summary>Deletes the definition with its configurations.</summary>
        public void Delete(int def_id)
        {
            var definition = GetSimulationDefinition(def_id);
            if (definition != null)
            {
                // The definition's configurations are removed before the definition itself, so
                // none is left pointing at it; when no definition has the id, nothing is removed
                // at all.
                Context.simulation_configuration.RemoveRange(Context.simulation_configuration.Where(c => c.sim_bp_def_id == def_id));
                Set.Remove(definition);
            }
        }

        public void DeleteConfig(int config_id)
        {
            // An unknown config_id gives null, and then the call does nothing.
            var config = GetSimulatoinConfiguration(config_id);
            if (config != null)
            {
                Context.simulation_configuration.Remove(config);
            }
        }

        public simulation_bp_definition GetSimulationDefinition(int def_id)
        {
            return All.FirstOrDefault(d => d.sim_bp_def_id == def_id);
        }

        public simulation_configuration GetSimulatoinConfiguration(int config_id)
        {
            return Context.simulation_configuration.FirstOrDefault(c => c.config_id == config_id);
        }
    }
}
