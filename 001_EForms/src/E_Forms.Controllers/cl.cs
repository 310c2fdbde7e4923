namespace E_Forms.Controllers
{
    /// <summary>One value handed back to the form page's scripts as JSON ({"d": value}).</summary>
    public class cl<T>
    {
        public cl(T value)
        {
            d = value;
        }

        public T d { get; set; }
    }
}
