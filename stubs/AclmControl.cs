// Stand-in for the ACLM detection control, which runs only on a customer's PC. DetectAsync reports
// progress 0, 50 and 100 half a second apart on a background task, then completes with the text of
// <productOid>.xml in the folder that ACLM_RESULTS names, or "" when there is no such file.
namespace AclmControl
{
    public class AclmControl
    {
        public delegate void DetectAsyncProgressEventHandler(int percent);
        public delegate void DetectAsyncCompletedEventHandler(String xml);

        public event DetectAsyncProgressEventHandler OnDetectAsyncProgress;
        public event DetectAsyncCompletedEventHandler OnDetectAsyncComplete;

        public void DetectAsync(long productOid, String lc, String cc, String edition)
        {
            Task.Run(() =>
            {
                for (int percent = 0; percent <= 100; percent += 50)
                {
                    OnDetectAsyncProgress?.Invoke(percent);
                    Thread.Sleep(500);
                }
                String file = Path.Combine(Environment.GetEnvironmentVariable("ACLM_RESULTS") ?? "", productOid + ".xml");
                OnDetectAsyncComplete?.Invoke(File.Exists(file) ? File.ReadAllText(file) : "");
            });
        }
    }
}
