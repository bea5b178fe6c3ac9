namespace Dorrinex.Diagnostics
{
    /// <summary>
    /// The trace source of the Dorrinex programs. It hands every call on to the framework's
    /// <see cref="System.Diagnostics.TraceSource"/>, so listeners are configured under its name.
    /// </summary>
    public class TraceSource : System.Diagnostics.TraceSource
    {
        public TraceSource(string name)
            : base(name)
        {
        }
    }
}
