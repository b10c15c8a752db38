/*
 * Holds the logging event id the sender uses when a timer tick fails.
 */
namespace Tortevio.Admin.BackgroundServices.CapMessageSender
{
    public class Constants
    {
        public const int LogEventCheckCapConfig = 100;
    }
}
