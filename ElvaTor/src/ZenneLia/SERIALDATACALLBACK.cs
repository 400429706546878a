/*
 * Delegate receiving a serial handle, a native buffer pointer, its size and a user value.
 */
using System;

namespace ElvaTor.ZenneLia
{
    public delegate void SERIALDATACALLBACK(int lSerialHandle, nint pRecvDataBuffer, uint dwBufSize, uint dwUser);
}
