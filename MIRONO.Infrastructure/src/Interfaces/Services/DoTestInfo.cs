namespace MIRONO.Infrastructure.Interfaces.Services
{
    /// <summary>
    /// Progress of a looped test: the current loop out of NumLoops.
    /// </summary>
    public class DoTestInfo
    {
        /// <summary>
        /// Current loop
        /// </summary>
        public int CurrentLoop;

        /// <summary>
        /// Number of loops for test
        /// </summary>
        public int NumLoops;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="currentLoop">Current loop.</param>
        /// <param name="numLoops">Number of loops.</param>
        public DoTestInfo(int currentLoop, int numLoops)
        {
            // No range check; CurrentLoop may exceed NumLoops.
            this.CurrentLoop = currentLoop;
            this.NumLoops = numLoops;
        }
    }
}
