/*
 * Numbers pan-tilt-zoom and camera actions from 0 to 23 with no gaps: Stop, eight moves, lens and
 * preset commands, then position get and set and the light and wiper power switches.
 */
namespace ElvaTor.ZenneLia
{
    public enum ePtzAction
    {
        /// <summary>
        /// Zero, so an unset or default ePtzAction value means stop.
        /// </summary>
        Stop = 0,                                               /*停止云台动作*/

        /*云台方向控制*/
        MoveUp = 1,                                             /*云台上移*/
        MoveDown = 2,                                           /*云台下移*/
        MoveLeft = 3,                                           /*云台左移*/
        MoveRight = 4,                                          /*云台右移*/
        /// <summary>
        /// The diagonals list the two up moves (5, 6) before the two down moves (7, 8).
        /// </summary>
        MoveLeftUp = 5,                                         /*云台上左移*/
        MoveRightUp = 6,                                        /*云台上右移*/
        MoveLeftDown = 7,                                       /*云台下左移*/
        MoveRightDown = 8,                                      /*云台下右移*/       

        /*镜头控制命令*/
        ZoomIn = 9,                                             /*焦距变大(倍率变大)*/
        ZoomOut = 10,                                           /*焦距变小(倍率变小)*/
        FocusFar = 11,                                          /*焦点前调  */
        FocusNear = 12,                                         /*焦点后调*/
        IrisOpen = 13,                                          /*光圈扩大*/
        IrisClose = 14,                                         /*光圈缩小*/
        PresetSet = 15,                                         /*设置预置点*/
        PresetClear = 16,                                       /*清除预置点*/
        PresetGoto = 17,                                        /*转到预置点*/

        /*扩展功能*/
        GetPTZ = 18,                                            /*获取云台位置*/
        /// <summary>
        /// Get and set sit next to each other, as 18 and 19.
        /// </summary>
        SetPTZ = 19,                                            /*设置云台位置*/
        /// <summary>
        /// Each switch pair puts on at an even value and off at the next odd value, such as 20 and
        /// 21.
        /// </summary>
        SwitchLightPowerOn = 20,                                /*开灯光电源*/
        SwitchLightPowerOff = 21,                               /*关灯光电源*/
        SwitchWiperPowerOn = 22,                                /*开雨刷电源*/
        SwitchWiperPowerOff = 23,                               /*关雨刷电源*/

    }
}
