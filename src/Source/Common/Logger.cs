/*
 * Holds one shared log4net logger for the whole program.
 */
namespace Common
{
    using log4net;

    public static class Logger
    {
        public static readonly ILog Instance = LogManager.GetLogger(typeof(Logger));
    }
}
