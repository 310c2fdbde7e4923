namespace QuaraZo.Api.DataContract
{
    /// <summary>A value as the pages' scripts read an answer: wrapped in "d".</summary>
    public class cd<T>
    {
        public cd(T d)
        {
            this.d = d;
        }

        public T d { get; set; }
    }
}
