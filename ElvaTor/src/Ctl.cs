/*
 * A control message for Quareren_SendControl, whose Type picks the action.
 */
namespace ElvaTor
{
    public struct Ctl
    {
        public CtlType Type;
    }
}
