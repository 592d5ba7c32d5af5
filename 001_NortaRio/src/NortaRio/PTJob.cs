/*
 * Holds a job's name, its client's name and the numeric job ID, all set once in the constructor.
 */
using System.Xml.Schema;

namespace NortaRio
{
	class PTJob
	{
        public string sJobName;
        public string sClientName;
        public uint dwJobID;
        public PTJob(string sJobNameIn, string sClientNameIn, uint dwJobIDIn)
        {
            sJobName = sJobNameIn;
            dwJobID = dwJobIDIn;
            sClientName = sClientNameIn;
        }
	}
}
