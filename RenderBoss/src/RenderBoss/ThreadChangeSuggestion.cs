/*
 * Plain record of a suggested thread count and its reason, with optional trend, delta, data source
 * and bottleneck details. The constructor's first argument goes into threadCount, and trending and
 * delta default to 0.
 */
namespace RenderBoss
{
    internal class ThreadChangeSuggestion
    {
        public int threadCount;
        public int trending;
        public int delta;
        public object dataSource;
        public string reason = "";
        public string additionalInfo = "";
        public string bottleneck = "";

        public ThreadChangeSuggestion(int change,
            string reason,
            int trending = 0,
            int delta = 0)
        {
            this.threadCount = change;
            this.reason = reason;
            this.trending = trending;
            this.delta = delta;
        }
    }
}
