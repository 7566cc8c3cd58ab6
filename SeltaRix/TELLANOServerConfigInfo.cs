/*
 * Holds mutable handler settings: the logging switch, the root folder and the log4net logger.
 */
using log4net;

namespace SeltaRix
{
    public class TELLANOServerConfigInfo
    {
        public bool useLogging;
        public string rootPath;
        public ILog logger;
    }
}
