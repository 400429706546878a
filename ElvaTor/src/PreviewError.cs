/*
 * Preview result codes, with SUCCESS as zero, the SDK's success value.
 */
namespace ElvaTor
{
    public enum PreviewError
    {
        SUCCESS = 0
    }
}
