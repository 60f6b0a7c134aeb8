/*
 * Adds an extension method that reports whether a status check job status is one of four failure
 * values.
 */
namespace BadgeMaker.StatusCheck
{
    public static class StatusCheckExtensions
    {
        public static bool IsFailedStatus(this StatusCheckJobStatus status)
        {
            // Any status not listed here returns false.
            return status == StatusCheckJobStatus.Failed
                || status == StatusCheckJobStatus.MissingRecord
                || status == StatusCheckJobStatus.NoTemplateSelected
                || status == StatusCheckJobStatus.MissingTemplate;
        }
    }
}
