// Stand-in for the Belbeno.Oik SDK assembly attributes: lets the test project reach internal members.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("AppNs.Tests")]
