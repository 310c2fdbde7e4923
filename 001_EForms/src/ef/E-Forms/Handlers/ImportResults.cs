namespace E_Forms.Handlers
{
    /// <summary>The answer of a process import that went through: the business process's id and name.</summary>
    public class dt<T1, T2>
    {
        public dt(T1 id, T2 name)
        {
            this.id = id;
            this.name = name;
        }

        public T1 id { get; set; }
        public T2 name { get; set; }
    }

    /// <summary>
    /// The answer of a process import that stopped before it overwrote the process: the uploaded file's id, the process's name,
    /// the error code and the warnings (the steps whose running instances would be lost).
    /// </summary>
    public class dr<T1, T2, T3, T4>
    {
        public dr(T1 id, T2 name, T3 errorCode, T4 warnings)
        {
            this.id = id;
            this.name = name;
            this.errorCode = errorCode;
            this.warnings = warnings;
        }

        public T1 id { get; set; }
        public T2 name { get; set; }
        public T3 errorCode { get; set; }
        public T4 warnings { get; set; }
    }
}
