// Stand-in for the MS Project host (not MS Project): the example host program (stubs/MSProjectHost)
// is the other half of the stand-in and reads the cell formatting the add-in writes.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("MSProjectHost")]
