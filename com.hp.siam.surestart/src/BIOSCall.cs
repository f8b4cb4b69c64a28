using System;
using System.Linq;

using System.Management;
using System.Runtime;
using System.Runtime.InteropServices;

namespace com.hp.siam.surestart
{
    /// <summary>
    /// Command types and buffer sizes for the two audit log queries. The enSizeOut values serve
    /// both as the output buffer length and as the suffix of the firmware method name in
    /// BIOSCall.ExecMethod.
    /// </summary>
    public class SureStartWmiConstants
    {
        /// <summary>
        /// BIOS Command Type for retrieving the number of SureStart audit log entries
        /// </summary>
        public const int HPQWMI_SURESTART_NUMAUDITLOG_CMD_TYPE = 0x00000001;

        /// <summary>
        /// BIOS rwData input size for retrieving the number of SureStart audit log entries
        /// </summary>
        public const int HPQWMI_SURESTART_NUMAUDITLOG_SIZE_IN = 1;

        /// <summary>
        /// BIOS rwData returned size for retrieving the number of SureStart audit log entries
        /// </summary>
        public const enSizeOut HPQWMI_SURESTART_NUMAUDITLOG_SIZE_OUT = enSizeOut.eSIZE_4;


        /// <summary>
        /// BIOS Command Type for retrieving information about a specific SureStart audit log entry
        /// </summary>
        public const int HPQWMI_SURESTART_AUDITLOG_CMD_TYPE = 0x00000002;

        /// <summary>
        /// BIOS rwData input size for retrieving infomration about a specific SureStart audit log entry
        /// </summary>
        public const int HPQWMI_SURESTART_AUDITLOG_SIZE_IN = 1;

        /// <summary>
        /// BIOS rwData returned size for retrieving infomration about a specific SureStart audit log entry
        /// </summary>
        public const enSizeOut HPQWMI_SURESTART_AUDITLOG_SIZE_OUT = enSizeOut.eSIZE_128;
    };


    /// <summary>
    /// Wraps the hpqBIntM class in root\WMI. InitMgmtClassObjects must succeed before ExecMethod is
    /// used; otherwise the class references are null and every call returns
    /// cFAILURE_GENERAL_FAILURE.
    /// </summary>
    public class BIOSCall
    {
        private const int cSIGNATURE_LENGTH = 4;
        private const int cBUFFER_SIGNATURE_XOR = 0xAA;
        private const int cFAILURE_GENERAL_FAILURE = 53;
        /// <summary>
        /// Stored XORed with cBUFFER_SIGNATURE_XOR and turned back into the real signature in
        /// m_abyBuf just before each call.
        /// </summary>
        private static readonly byte[] cSIGNATURE_VALUE = new byte[] { 0xF9, 0xEF, 0xE9, 0xFF };

        private ManagementObject m_moBIntM = null;
        private ManagementClass m_mcBDataIn = null;
        private Boolean m_bSupportedSystem = false;

        /// <summary>
        /// buffer used to hold BIOS sign
        /// </summary>
        private static readonly byte[] m_abyBuf = new byte[cSIGNATURE_LENGTH];

        /// <summary>
        /// Check if the current system is supported by performing a WMI query
        /// on the hpqBIntM accessor class.
        /// </summary>
        ///
        private bool IsSystemSupported()
        {
            // Any instance of hpqBIntM counts as supported, and a ManagementException counts as
            // unsupported. Other exception types propagate to the caller.
            bool bSupported = false;

            try
            {
                ManagementScope msc = new ManagementScope(@"\\.\root\WMI");
                ObjectQuery Oq = new ObjectQuery("SELECT * FROM hpqBIntM");
                using (ManagementObjectSearcher Oms = new ManagementObjectSearcher(msc, Oq))
                using (ManagementObjectCollection Omc = Oms.Get())
                {
                    if (Omc.Count > 0)
                    {
                        bSupported = true;
                    }
                }
            }
            catch (ManagementException)
            {
                bSupported = false;
            }
            return bSupported;
        }

        /// <summary>
        /// Makes sure that the system is supported. If it is, then gets all the management
        /// objects needed to make the WMI calls.
        /// </summary>

        public Boolean InitMgmtClassObjects()
        {
            m_bSupportedSystem = IsSystemSupported();

            try
            {
                if (m_bSupportedSystem)
                {
                    ManagementPath mpPath = new ManagementPath();
                    mpPath.ClassName = "hpqBIntM";
                    mpPath.NamespacePath = "root\\wmi";

                    //Get instance of the class and populate the HP BIOS management object used for method calls
                    ManagementClass mcBIntM = new ManagementClass(mpPath);

                    // Keeps the last instance returned. If none is returned, m_moBIntM stays null
                    // while this method still reports success, and later calls fail with the
                    // general failure code.
                    foreach (ManagementObject moReturn in mcBIntM.GetInstances())
                    {
                        m_moBIntM = moReturn;

                        // no properties, but calling this method inits the class
                        m_moBIntM.Get();
                    }

                    mpPath = new ManagementPath();
                    mpPath.ClassName = "hpqBDataIn";
                    mpPath.NamespacePath = "root\\wmi";

                    //Populate the BData Class that is used within the BIOS call method
                    m_mcBDataIn = new ManagementClass(mpPath);
                }
            }
            catch (ManagementException)
            {
                m_bSupportedSystem = false;
            }

            return m_bSupportedSystem;
        }

        /// <summary>
        /// executes a hpqBIOSInt method
        /// </summary>
        /// <param name="eCmd">BIOS command, see enBIOSCommands</param>
        /// <param name="iCmdType">secondary command value</param>
        /// <param name="iSizeIn">size of the input data array that is passed below</param>
        /// <param name="eSizeOut">requested size of return data at method completion</param>
        /// <param name="iRetCode">return code from the BIOS call</param>
        /// <param name="byDataIn">input data array</param>
        /// <param name="byDataOut">returned data array</param>
        /// <returns>0 on successful calling of the method</returns>
        public int ExecMethod(enBIOSCommands eCmd, uint iCmdType, uint iSizeIn,
                enSizeOut eSizeOut, ref uint iRetCode, byte[] byDataIn, ref byte[] byDataOut)
        {
            // The return value only says whether the WMI call went through. The firmware's own
            // result comes back in iRetCode, and callers check both.
            int iErrorCode = 0;
            try
            {
                //Create the BData Instance - information that is passed to the BIOS
                ManagementObject moInData = m_mcBDataIn.CreateInstance();

                byte[] kSignature = cSIGNATURE_VALUE;

                //old system pop array before it makes it into the wmi call
                System.Array.Clear(m_abyBuf, 0, m_abyBuf.Length);

                for (int i = 0; i < cSIGNATURE_LENGTH; i++)
                {
                    // XOR with the same byte is its own inverse, so this restores the stored
                    // signature.
                    m_abyBuf[i] = (byte)(kSignature[i] ^ (byte)cBUFFER_SIGNATURE_XOR);
                }

                moInData["Sign"] = m_abyBuf;
                moInData["Command"] = (uint)eCmd;

                //Sub command for this command
                moInData["CommandType"] = iCmdType;
                //OpWOL - //Must pass the size of the buffer
                moInData["Size"] = iSizeIn;

                moInData["hpqBData"] = byDataIn;

                //Setup to execute the hpqBIOSInt method
                ManagementBaseObject moParamsIn = m_moBIntM.GetMethodParameters("hpqBIOSInt" + ((uint)eSizeOut).ToString());
                moParamsIn["InData"] = moInData;

                //Make the BIOS method call
                ManagementBaseObject moResult = m_moBIntM.InvokeMethod("hpqBIOSInt" + ((uint)eSizeOut).ToString(), moParamsIn, null);

                //Get the results of the call
                ManagementBaseObject moOutData = (System.Management.ManagementBaseObject)moResult["OutData"];
                iRetCode = (uint)moOutData["rwReturnCode"];

                // byDataOut is replaced only when the firmware returns 0, an output size was
                // requested and the caller passed a non-null array. Otherwise the caller's array
                // is left unchanged.
                if (iRetCode == 0) //SUCCESS....get the data values.....Only if a data byte array was requested
                {
                    if ((eSizeOut != enSizeOut.eSIZE_0) && (byDataOut != null))
                    {
                        byDataOut = (byte[])moOutData["Data"];
                    }
                }
            }

            catch (COMException err) 
            {
                iErrorCode = err.ErrorCode;
            }

            catch (ManagementException err)
            {
                iErrorCode = (int)err.ErrorCode;
            }

            catch (System.Exception)
            {
                // Any other exception, including a null class reference after failed
                // initialization, maps to cFAILURE_GENERAL_FAILURE (53).
                iErrorCode = cFAILURE_GENERAL_FAILURE;
            }
            return iErrorCode;
        }
    };
}
