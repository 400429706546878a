/*
 * Values for Quareren_UploadMem's targetType; 0 uploads a MeasureTemplate.
 */
namespace ElvaTor
{
    public enum UploadTargetType
    {
        MeasureTemplate = 0
    }
}
