/*
 * Per-MD5 record used by the execution tree: a live-process count that starts at one, plus the
 * key, path and signer of the reference process.
 */
namespace NGAV.Engine.DataAggregation
{
    public class HashCount
    {
        public string PidCreationTime { get; set; }
        public int Count { get; set; }       
        public string Path { get; set; }        
        public string Signer { get; set; }

        public HashCount(string pidCreationTime, string path, string signer)
        {
            this.Count = 1;
            this.PidCreationTime = pidCreationTime;
            this.Path = path;
            this.Signer = signer;
        }

    }
}
