namespace QuaraZo.EntityModels.Enums
{
    /// <summary>How the pending changes are saved (IEntityContext.Commit with a decision).</summary>
    public static class DecisionToSaveChanges
    {
        /// <summary>What is done with the white space of the values saved: Default saves them as they are.</summary>
        public enum WhiteSpacePolicyDecision
        {
            Default
        }
    }
}

namespace QuaraZo.EntityModels
{
    public static class EntityContextCommitExtensions
    {
        /// <summary>Saves the pending changes under the white space policy <paramref name="decision"/>.</summary>
        public static void Commit(this IEntityContext appContext, Enums.DecisionToSaveChanges.WhiteSpacePolicyDecision decision)
        {
            appContext.Commit();
        }
    }
}
