using System;
using System.Collections.Generic;
using System.Text;
using static PRG007_V3.GuiManager;
namespace PRG007_V3.Devices
{
    /// <summary>
    /// Structure that indicate the GUI how to show the message in the information queue
    /// </summary>
    public struct interfMessage
    {
        /// <summary>
        /// Information type
        /// </summary>
        public interfMessageType Type;
        /// <summary>
        /// Information message
        /// </summary>
        public StringBuilder Text;
    }
    /// <summary>
    /// Enum that define howto show the information message
    /// </summary>
    public enum interfMessageType
    {
        /// <summary>
        /// Shown to the user in a message box.
        /// </summary>
        MSG_TYPE_MESSAGE_BOX,
        /// <summary>
        /// Only added to the information log.
        /// </summary>
        MSG_TYPE_LOG
    }
    /// <summary>
    /// Contract each connected device type implements so the GUI can read and write parameters and
    /// handle CAN protocol slots without knowing the concrete device.
    /// </summary>
    internal interface InterfaceDevice
    {
        /// <summary>
        /// Raised when the device has a message for the GUI, shown according to its
        /// interfMessageType.
        /// </summary>
        event EventHandler<MessageFromDevice> MsgToGui;

        /// <summary>
        /// Obtain a time delay (in millisec) to avoid reduce the congestion on the firmware
        /// </summary>
        /// <returns></returns>
        int GetWriteDelay();
        /// <summary>
        /// Obtatin a time delay (in milliseconds) at whi much the device need time to restart
        /// </summary>
        /// <returns></returns>
        int GetCanRetryDelay();
        /// <summary>
        /// Return if the password must be read/write
        /// </summary>
        /// <returns></returns>
        bool IsPasswordActive();
        /// <summary>
        /// Return a buffer that contain the device password
        /// </summary>
        /// <returns></returns>
        byte[] GetPassword();
        /// <summary>
        /// Flag that indicate if the device firmware is updateable
        /// </summary>
        bool IsFwUpdateSupported { get; }
        /// <summary>
        /// Indicate if the device has an External Can Module 
        /// </summary>
        bool ExistModule{ get; }
        /// <summary>
        /// Update specific parameter data pages depending by the connected external protocol
        /// </summary>
        /// <param name="pages"> Device parameter pages</param>
        void UpdateParameters(ref List<DevicePage> pages);
        /// <summary>
        /// Write parameter to the device
        /// </summary>
        /// <param name="writeParameter"></param>
        /// <param name="hideSendParameters"></param>
        /// <returns></returns>
        WriteOpType WriteParameters(ref WriteData writeParameter, ref List<ParameterRowDescriptor> hideSendParameters);
        /// <summary>
        /// Return a list of pages of all parameter of the connected device
        /// </summary>
        /// <param name="parameterPage"> Array of pages</param>
        /// <param name="canData"> Object that contain external protocol informations</param>
        /// <returns></returns>
        List<DevicePage> ReadParameters(List<DevicePage> parameterPage, SpecialCanManager canData);
        /// <summary>
        /// Function called every time a parameter value is changed, to verify if other parameters require value update
        /// </summary>
        /// <param name="modifiedParInfos"></param>
        /// <param name="pages"></param>
        /// <param name="parToModify"></param>
        /// <returns></returns>
        bool UpdateRealTimeParameters(ParameterRowDescriptor modifiedParInfos, List<DevicePage> pages, ref List<DeviceParameterInfo> parToModify);
    }
}
