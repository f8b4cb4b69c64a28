using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;


namespace com.hp.siam.surestart
{
    /// <summary>
    /// This is the main collector for SureStart Audit Logs information housed in
    /// the HP_BIOSAuditlog tables. Retrieves and format the logs to be returned to WMI properly.
    /// </summary>
    public class SureStartLogsWmi
    {
        /// <summary>
        /// BIOS Call Wrapper class.
        /// </summary>
        private BIOSCall bioscall = null;

        /// <summary>
        /// Every read queries the firmware again; keep the result if it is needed more than once.
        /// </summary>
        public List<AuditLogEntry> Logs
        {
            get
            {
                return this.GetLogs();
            }
        }

        /// <summary>
        /// Queries the firmware again on every read, like Logs.
        /// </summary>
        public int NumLogs
        {
            get
            {
                return this.GetNumLogs();
            }
        }

        /// <summary>
        /// Constructor that will call the InitManagementClassObjects on the BIOS call to verify the
        /// code has been initialized properly.
        /// </summary>
        public SureStartLogsWmi()
        {
            // An initialization failure is only logged. The object is still created, and its later
            // reads report a count of zero and an empty list.
            State.logger.tracein();

            bioscall = new BIOSCall();

            if (bioscall != null)
            {
                /// Check and make sure the BIOS call has been initialized properly.
                if (bioscall.InitMgmtClassObjects() == false)
                {
                    State.logger.error("Error initializing WMI in InitMgmtClassObjects()");
                }
            }
            else
            {
                State.logger.error("Error instantiating a bioscall object");
            }
            State.logger.traceout();
        }

        /// <summary>
        /// Retrieves the number of SureStart logs stored in memory.
        /// Uses SureStart.Command 1 to retrieve the number of SureStart Audit Log entries
        /// </summary>
        ///
        /// <returns> 
        /// The number of SureStart Log objects in memory.
        /// </returns>
        private int GetNumLogs()
        {
            State.logger.tracein();
            int iNumLogs = 0;

            int iRet = 0;  // return code from the BIOS call
            uint iBiosRet = 0;  // actual BIOS return code, if the call succeeds
            // initialize the per-call data
            byte[] abyBiosInData = new byte[SureStartWmiConstants.HPQWMI_SURESTART_NUMAUDITLOG_SIZE_IN];
            abyBiosInData[0] = 0;
            byte[] abyBiosOutData = new byte[(int)SureStartWmiConstants.HPQWMI_SURESTART_NUMAUDITLOG_SIZE_OUT];

            // call the BIOS in WMI mode...
            iRet = bioscall.ExecMethod(enBIOSCommands.SureStart,
                SureStartWmiConstants.HPQWMI_SURESTART_NUMAUDITLOG_CMD_TYPE,
                SureStartWmiConstants.HPQWMI_SURESTART_NUMAUDITLOG_SIZE_IN,
                SureStartWmiConstants.HPQWMI_SURESTART_NUMAUDITLOG_SIZE_OUT,
                ref iBiosRet,
                abyBiosInData,
                ref abyBiosOutData);

            if (iRet == 0 && iBiosRet == 0)
            {
                // Only the first returned byte is used, so the count is 0..255 and every index
                // fits in the one-byte input of GetOneLogEntry.
                iNumLogs = abyBiosOutData[0];
            }
            else
            {
                State.logger.error("Error getting the number of SureStart logs. WMI return = 0x{0:X8}, BIOS return = {1}", iRet, iBiosRet);
            }

            State.logger.traceout("iNumLogs = {0}", iNumLogs); //Return count of records on board
            return iNumLogs;
        }

        /// <summary>
        /// Retrieves the list of SureStart logs stored in memory.
        /// Uses SureStart.Command 2 to retrieve the specific audit log.  This command must be run numerous times to retrieve a max of 255 logs.
        /// </summary>
        ///
        /// <returns> 
        /// A List of SureStart Log objects
        /// </returns>
        private List<AuditLogEntry> GetLogs()
        {
            State.logger.tracein();
            List<AuditLogEntry> entries = new List<AuditLogEntry>();


            /// Make sure we have a good count of logs first.
            int iNumLogs = GetNumLogs();

            // Firmware indices are 1-based, up to and including the count. A record whose read
            // fails is skipped, so the list can be shorter than the count.
            for (int iIndex = 1; iIndex <= iNumLogs; iIndex++)
            {
                AuditLogEntry entry;
                if (GetOneLogEntry(iIndex, out entry) == 0)
                {
                    entries.Add(entry);
                    State.logger.verbose("Added audit log #{0} to the list", iIndex);
                }
            }

            State.logger.traceout();

            return entries;
        }

        /// <summary>
        /// Retrieves a specific SureStart log using the index.
        /// Uses SureStart.Command 2 to retrieve the specific audit log.
        /// </summary>
        ///
        /// <param name="index">
        /// The index of the SureStart Audit log to retrieve. This is a 1-based index.
        /// </param>
        /// 
        /// <returns> 
        /// A SureStart Log object
        /// </returns>
        private int GetOneLogEntry(int index, out AuditLogEntry entry)
        {
            int iRet = 0;  // return code from the BIOS call
            uint iBiosRet = 0;  // actual BIOS return code, if the call succeeds
            entry = new AuditLogEntry();

            // initialize the per-call data
            byte[] abyBiosInData = new byte[SureStartWmiConstants.HPQWMI_SURESTART_AUDITLOG_SIZE_IN];
            abyBiosInData[0] = (byte)index;
            byte[] abyBiosOutData = new byte[(int)SureStartWmiConstants.HPQWMI_SURESTART_AUDITLOG_SIZE_OUT];

            // call the BIOS in WMI mode...
            iRet = bioscall.ExecMethod(enBIOSCommands.SureStart,
                SureStartWmiConstants.HPQWMI_SURESTART_AUDITLOG_CMD_TYPE,
                SureStartWmiConstants.HPQWMI_SURESTART_AUDITLOG_SIZE_IN,
                SureStartWmiConstants.HPQWMI_SURESTART_AUDITLOG_SIZE_OUT,
                ref iBiosRet,
                abyBiosInData,
                ref abyBiosOutData);

            if (iRet == 0 && iBiosRet == 0)
            {
                entry.Status = abyBiosOutData[0];
                entry.MessageNum = abyBiosOutData[1];
                // Each date/time byte is printed as two hex digits, which reads the fields as
                // binary-coded decimal: byte 0x59 becomes "59". Bytes 7 down to 2 hold year,
                // month, day, hour, minute and second. The year byte gives only the last two
                // digits after the fixed "20".
                entry.Timestamp = String.Format("20{0:X2}-{1:X2}-{2:X2}T{3:X2}:{4:X2}:{5:X2}",
                    abyBiosOutData[7],
                    abyBiosOutData[6],
                    abyBiosOutData[5],
                    abyBiosOutData[4],
                    abyBiosOutData[3],
                    abyBiosOutData[2]);
                // Byte 11 packs flags: bit 0 is Accurate and bits 1-2 are the system state. For
                // 0x05, Accurate is true and SystemState is (5 >> 1) & 3 = 2.
                entry.Accurate = (abyBiosOutData[11] & 0x1) == 1;
                entry.SystemState = (byte)((abyBiosOutData[11] >> 1) & 0x3);
                entry.SourceId = abyBiosOutData[8];
                entry.EventId = abyBiosOutData[9];
                entry.Severity = abyBiosOutData[10];
                // Data1 keeps the whole of byte 11, so it repeats the flag bits decoded above.
                entry.Data1 = abyBiosOutData[11];
                entry.Data2 = abyBiosOutData[12];
                entry.Data3 = abyBiosOutData[13];
                entry.Data4 = abyBiosOutData[14];
                entry.Data5 = abyBiosOutData[15];
            }
            else
            {
                State.logger.error("Error getting SureStart log #{0}. WMI return = 0x{1:X8}, BIOS return = {2}", index, iRet, iBiosRet);
            }

            return iRet == 0 ? (int)iBiosRet : iRet;
        }
    }
}
