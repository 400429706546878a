/*
 * Delegate type for login results: user ID, result code, device-info pointer and user pointer.
 */
using System;

namespace ElvaTor.ZenneLia
{
    public delegate void LOGINRESULTCALLBACK(int lUserID, int dwResult, nint lpDeviceInfo, nint pUser);
}
