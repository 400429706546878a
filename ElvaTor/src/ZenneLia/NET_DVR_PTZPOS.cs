/*
 * Pan, tilt and zoom readings as unsigned 16-bit values; wAction marks which of them are valid
 * when reading.
 */
namespace ElvaTor.ZenneLia
{
    public struct NET_DVR_PTZPOS
    {
        public ushort wAction;              //该字段对设置无效（设置操作不需要带回此字段）。表示获取云台位置的时候，值为1表示水平参数有效，值为2表示垂直参数有效，值为3表示缩放参数有效，值为0xff表示所有参数均有效。
        public ushort wPanPos;              //水平参数
        public ushort wTiltPos;             //垂直参数
        public ushort wZoomPos;             //缩放参数
    }
}
