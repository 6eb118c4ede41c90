/*
 * Holds a cost rate and a source location, stored exactly as passed to the constructor, with no
 * check for null or range, and never changed afterwards.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Xsadf
{
    public class IdleState
    {
        private readonly double costRate;
        private readonly ILocation location;

        public IdleState(double costRate, ILocation location)
        {
            this.costRate = costRate;
            this.location = location;
        }

        public double CostRate
        {
            get { return this.costRate; }
        }

        public ILocation Location
        {
            get { return this.location; }
        }
    }
}
