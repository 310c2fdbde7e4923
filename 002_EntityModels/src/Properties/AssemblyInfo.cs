using System.Runtime.CompilerServices;

// The query services (part 005) read through the query objects' internal GetQuery.
[assembly: InternalsVisibleTo("SharedServices")]
