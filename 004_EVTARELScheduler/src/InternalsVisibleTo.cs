// The Scheduler tests reach the internal parsers and calculators directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("EVTAREL.Scheduler.Tests")]
