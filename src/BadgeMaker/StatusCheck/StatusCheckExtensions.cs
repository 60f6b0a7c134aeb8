namespace BadgeMaker.StatusCheck
{
    public static class StatusCheckExtensions
    {
        public static bool IsFailedStatus(this StatusCheckJobStatus status)
        {
            return status == StatusCheckJobStatus.CreatePdfFailed
                || status == StatusCheckJobStatus.InvalidCardType
                || status == StatusCheckJobStatus.BadgeUserFailed
                || status == StatusCheckJobStatus.Exception;
        }
    }
}
