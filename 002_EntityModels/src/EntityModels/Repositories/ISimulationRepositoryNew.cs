/*
 * Stores simulation definitions and configurations. A definition is created from a string, and a
 * configuration from a definition id, a config string, start and end dates and a starter. Both can
 * be fetched or deleted by id.
 */
using System;

namespace QuaraZo.EntityModels.Repositories
{
    public interface ISimulationRepositoryNew : IEntityRepository<simulation_bp_definition>
    {
        void CreateNewSimulationDefinition(string sim_def);
        void CreateNewSimulationConfiguration(int sim_bp_def_id, string sim_config, DateTime start_date, DateTime end_date, string startby);
        void Delete(int def_id);
        void DeleteConfig(int config_id);
        simulation_bp_definition GetSimulationDefinition(int def_id);
        simulation_configuration GetSimulatoinConfiguration(int config_id);
    }
}
