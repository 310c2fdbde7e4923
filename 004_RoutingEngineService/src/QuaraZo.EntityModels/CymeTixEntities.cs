namespace QuaraZo.EntityModels
{
    /// <summary>
    /// The forms database under its older name (the caching service's): the <see cref="LFFormsEntities"/> context over the
    /// connection string FormsEntities of the configuration.
    /// </summary>
    public class CymeTixEntities : LFFormsEntities
    {
    }
}
