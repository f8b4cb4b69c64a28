/*
 * Publishes the Sure Start audit log as WMI instances of HP_SureStartAuditLogEntry through
 * System.Management.Instrumentation attributes. Each enumeration or bind calls GetAuditLogs, which
 * builds a fresh SureStartLogsWmi. That object reads the log count and then each record from the
 * BIOS. GetAuditLogs then numbers the entries and attaches their text from AuditLogText. Nothing
 * is cached between calls, so every query reads the BIOS again. The get, put and exec tasks parse
 * an XML request, reject rollback, and return an empty response of the matching type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Management.Instrumentation;
using com.hp.siam.core;
using com.hp.siam.models;
using com.hp.siam.management;
using com.hp.siam.contracts;

namespace com.hp.siam.surestart
{
    /// <summary>
    /// Plain holder for one decoded log record. GetOneLogEntry in SureStartLogsWmi fills the
    /// BIOS-derived fields, and GetAuditLogs adds InstanceId and Text.
    /// </summary>
    public class AuditLogEntry
    {
        /// <summary>
        /// Not read from the BIOS. It is the entry's position in the list built by GetAuditLogs, so
        /// it is only meaningful within one read of the log.
        /// </summary>
        internal string InstanceId;
        internal byte Status;
        internal byte MessageNum;
        /// <summary>
        /// Built from record bytes 7 down to 2, each printed with X2 hex formatting after a literal
        /// "20". A byte 0x15 therefore prints as "15", not "21".
        /// </summary>
        internal string Timestamp;
        /// <summary>
        /// Bit 0 of record byte 11.
        /// </summary>
        internal bool Accurate;
        /// <summary>
        /// Bits 1 and 2 of record byte 11, so its value is in the range 0 to 3.
        /// </summary>
        internal byte SystemState;
        internal byte SourceId;
        internal byte EventId;
        internal byte Severity;
        /// <summary>
        /// The whole of record byte 11, so it repeats the bits already split out into Accurate and
        /// SystemState.
        /// </summary>
        internal byte Data1;
        internal byte Data2;
        internal byte Data3;
        internal byte Data4;
        internal byte Data5;
        internal string Text;

        public AuditLogEntry() { }
    }

    /// <summary>
    /// The Name here is the WMI class that clients query. Instances of it are produced only by
    /// Instances and GetInstance below.
    /// </summary>
    [ManagementEntity(Name = "HP_SureStartAuditLogEntry")]
    [ManagementQualifier("Description", Value = "HP SureStart Audit Log Entries")]
    public class HP_SureStartAuditLogEntry : SW_ManagedServiceBase, IzGenericInstanceServiceContract
    {
        /// <summary>
        /// Returned by the Description property.
        /// </summary>
        internal const string name = "HP_SureStartAuditLogProvider";
        internal const string identifier = "hp-surestart-auditlog-provider";
        /// <summary>
        /// Returned by the ID property.
        /// </summary>
        internal const string correlationId = "FADF5B79-D6F5-4122-9E58-A1A9F16CAA10";
        /// <summary>
        /// Used both as a qualifier value and as the Publisher result, so it has to stay a
        /// compile-time constant.
        /// </summary>
        internal const string publisher = "HP Inc.";

        /// <summary>
        /// Copies every field from the holder, so the instance's values are fixed at creation time
        /// and don't track later BIOS changes.
        /// </summary>
        public HP_SureStartAuditLogEntry(AuditLogEntry entry) : base()
        {
            _instanceId = entry.InstanceId;
            _status = entry.Status;
            _messageNum = entry.MessageNum;
            _timestamp = entry.Timestamp;
            _accurate = entry.Accurate;
            _systemState = entry.SystemState;
            _sourceId = entry.SourceId;
            _eventId = entry.EventId;
            _severity = entry.Severity;
            _data1 = entry.Data1;
            _data2 = entry.Data2;
            _data3 = entry.Data3;
            _data4 = entry.Data4;
            _data5 = entry.Data5;
            _text = entry.Text;
        }

        static HP_SureStartAuditLogEntry MakeInstance(AuditLogEntry entry)
        {
            return new HP_SureStartAuditLogEntry(entry);
        }

        /// <summary>
        /// A lazy iterator: the BIOS is not read until the client starts enumerating. The full list
        /// is read before the first instance is yielded.
        /// </summary>
        [ManagementEnumerator]
        public static System.Collections.IEnumerable Instances()
        {
            foreach(var entry in GetAuditLogs())
            {
                yield return MakeInstance(entry);
            }
        }

        /// <summary>
        /// Reads the whole log again and searches it in order for a matching ID, so each bind costs
        /// as many BIOS calls as an enumeration. A null ID never matches, because every generated
        /// ID is non-null.
        /// </summary>
        [ManagementBind]
        public static HP_SureStartAuditLogEntry GetInstance(
            [ManagementName("InstanceID")]string sInstanceId)
        {
            try
            {
                foreach (var entry in GetAuditLogs())
                {
                    if (entry.InstanceId == sInstanceId)
                    {
                        return MakeInstance(entry);
                    }
                }
            }
            catch (Exception e)
            {
                // A read failure is only logged at verbose level. Control then falls through to
                // the not-found exception, so the client sees the same error as for an unknown ID.
                State.logger.verbose("GetInstance: " + e.Message);
                State.logger.verbose(e.StackTrace);
            }

            throw new InstanceNotFoundException();
        }

        /// <summary>
        /// Reading Logs runs GetNumLogs and then one BIOS call per index. Records that fail to read
        /// are skipped, so the later entries move up one position.
        /// </summary>
        static List<AuditLogEntry> GetAuditLogs()
        {
            var logs = new List<AuditLogEntry>();
            var hpqWmi = new SureStartLogsWmi();

            // The count comes from a single byte, so there are at most 255 entries. With "{0:D4}"
            // the IDs run from "0000" to "0254" and always stay four digits.
            int newInstId = 0;
            foreach (var log in hpqWmi.Logs)
            {
                log.InstanceId = string.Format("{0:D4}", newInstId++);
                // Gets "" when the source and event pair has no entry in AuditLogText.
                log.Text = AuditLogText.GetText(log.SourceId, log.EventId);
                logs.Add(log);
            }

            return logs;
        }


        string _instanceId = "";
        [ManagementKey]
        [ManagementQualifier("Description", Value = "Unique ID for this instance")]
        public string InstanceID
        {
            get
            {
                return _instanceId;
            }
        }

        byte _status;
        [ManagementProbe]
        [ManagementQualifier("Description", Value = "Status of the audit log entry: 255=Empty, 254=New, 252=Sent, 248=Erased")]
        public byte Status
        {
            get
            {
                return _status;
            }
        }

        byte _messageNum;
        [ManagementProbe]
        [ManagementQualifier("Description", Value = "Sequential value used for log entries that occur within the same second")]
        public byte MessageNum
        {
            get
            {
                return _messageNum;
            }
        }

        string _timestamp = "";
        [ManagementProbe]
        [ManagementQualifier("Description", Value = "Local time of when the event occurred. ISO 8601 format: YYYY-MM-DDThh:mm:ss")]
        public string Timestamp
        {
            get
            {
                return _timestamp;
            }
        }

        bool _accurate;
        [ManagementProbe]
        [ManagementQualifier("Description", Value = "Whether the timestamp is accurate (True) or approximate (False)")]
        public bool Accurate
        {
            get
            {
                return _accurate;
            }
        }

        byte _systemState;
        /// <summary>
        /// The value comes from a two-bit field, so 3 can appear even though the description lists
        /// only 0 to 2.
        /// </summary>
        [ManagementProbe]
        [ManagementQualifier("Description", Value = "The state the system was in when the event occurred: 0=S0, 1=S3, 2=S4/S5")]
        public byte SystemState
        {
            get
            {
                return _systemState;
            }
        }

        byte _sourceId;
        [ManagementProbe]
        [ManagementQualifier("Description", Value = "Source of the audit log entry: 0=EC ROM Code, 1=RTOS, 2=Legacy EC Task, 3=SureStart EC Task, 128=General BIOS messages, 129=Secure HDD Erase, 130=SureStart 3 logs from BIOS, 131=SureStart 3 logs from PSP")]
        public byte SourceID
        {
            get
            {
                return _sourceId;
            }
        }

        byte _eventId = 0xFF;
        [ManagementProbe]
        [ManagementQualifier("Description", Value = "The event that occurred (meaning is dependent on the SourceID)")]
        public byte EventID
        {
            get
            {
                return _eventId;
            }
        }

        byte _severity;
        [ManagementProbe]
        [ManagementQualifier("Description", Value = "Severity of the audit log: 0=Reserved, 1=Unknown, 2=Normal/Informational, 3=Low, 4=Medium, 5=High, 6=Critical")]
        public byte Severity
        {
            get
            {
                return _severity;
            }
        }

        byte _data1 = 0xFF;
        [ManagementProbe]
        [ManagementQualifier("Description", Value = "Additional data specific to the SourceID/EventID")]
        public byte Data1
        {
            get
            {
                return _data1;
            }
        }

        byte _data2 = 0xFF;
        [ManagementProbe]
        [ManagementQualifier("Description", Value = "Additional data #2, specific to the SourceID/EventID")]
        public byte Data2
        {
            get
            {
                return _data2;
            }
        }

        byte _data3 = 0xFF;
        [ManagementProbe]
        [ManagementQualifier("Description", Value = "Additional data #3, specific to the SourceID/EventID")]
        public byte Data3
        {
            get
            {
                return _data3;
            }
        }

        byte _data4 = 0xFF;
        [ManagementProbe]
        [ManagementQualifier("Description", Value = "Additional data #4, specific to the SourceID/EventID")]
        public byte Data4
        {
            get
            {
                return _data4;
            }
        }

        byte _data5 = 0xFF;        
        [ManagementProbe]
        [ManagementQualifier("Description", Value = "Additional data #5, specific to the SourceID/EventID")]
        public byte Data5
        {
            get
            {
                return _data5;
            }
        }

        string _text = "";
        [ManagementProbe]
        [ManagementQualifier("Description", Value = "Human-readable value for the corresponding SourceID/EventID")]
        public string Text
        {
            get
            {
                return _text;
            }
        }

        [ManagementProbe]
        [ManagementQualifier("Description", Value = publisher)]
        public override string Publisher
        {
            get
            {
                return publisher;
            }
        }

        [ManagementProbe]
        [ManagementQualifier("Description", Value = "SureStart Provider: exposes SureStart adit log entries present on the client system")]
        public override string Description
        {
            // Returns the provider name constant, not the qualifier text above it.
            get
            {
                return name;
            }
        }

        [ManagementProbe]
        [ManagementQualifier("Description", Value = "Provider ID - remains the same as long as the interface does not change")]
        public override string ID { get { return correlationId; } }

        [ManagementProbe]
        [ManagementQualifier("Description", Value = "Provider version - remains the same as long as the interface does not change")]
        public string Version
        {
            get
            {
                // Read from the executing assembly on every access, so it follows the deployed
                // build.
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Decodes the request as GET directives. If parsing fails, the parser's code is returned
        /// with an empty response.
        /// </summary>
        [ManagementTask]
        public int get(string xmlDocument, out string xmlResponse)
        {
            State.logger.verbose("Received I0 - get");

            var parser = new DocumentParser();
            List<SiamDirective> responses;
            bool bRollback;
            DocumentDispositionCode code = parser.DecodeRequestDirectives(xmlDocument, out responses, out bRollback, SiamRequestDirectiveType.GET);

            if (code != DocumentDispositionCode.OK)
            {
                State.logger.verbose("getRequestDirective failed to process input");
                xmlResponse = "";
                return (int)code;
            }

            // Rollback requests are refused with E_INVALID_DATA before any response is built.
            if (bRollback)
            {
                State.logger.verbose("Rollback not supported on a get operation");
                xmlResponse = "";
                return (int)DocumentDispositionCode.E_INVALID_DATA;
            }

            // The reply carries no items, whatever the request asked for.
            var ret = new SiamGetResponse()
            {
                responses = new List<SiamGetItemResponse>()
            };

            // The task's return value is toXml's disposition code, so a serialization failure
            // shows up there rather than as OK.
            return (int)ret.toXml(DocumentDispositionCode.OK, out xmlResponse);
        }

        /// <summary>
        /// Follows the same steps as get: decode, reject rollback, answer with an empty response
        /// list.
        /// </summary>
        [ManagementTask]
        public int put(string xmlDocument, out string xmlResponse)
        {

            State.logger.verbose("Received I0 - put");

            bool bRollback = false;
            List<SiamDirective> responses;
            // Directives are decoded as PUT, so a document valid only for another directive type
            // fails here.
            var code = new DocumentParser().DecodeRequestDirectives(xmlDocument, out responses, out bRollback, SiamRequestDirectiveType.PUT);

            if (code != DocumentDispositionCode.OK)
            {
                State.logger.verbose("putRequestDirectives failed to process input");
                xmlResponse = "";
                return (int)code;
            }

            if (bRollback)
            {
                State.logger.verbose("We don't support rollback currently, failing the request.");
                xmlResponse = "";
                return (int)DocumentDispositionCode.E_INVALID_DATA;
            }

            var rsp = new SiamPutResponse()
            {
                responses = new List<SiamPutItemResponse>()
            };

            return (int)rsp.toXml(DocumentDispositionCode.OK, out xmlResponse);
        }

        /// <summary>
        /// Follows the same steps as get and put, with EXEC parsing and an empty SiamExecResponse.
        /// </summary>
        [ManagementTask]
        public int exec(string xmlDocument, out string xmlResponse)
        {
            bool bRollback = false; // not handling rollback currently
            List<SiamDirective> siamDirectiveList;

            DocumentParser dp = new DocumentParser();

            State.logger.verbose("Received I0 - exec");
            // bRollback is overwritten here by the parser's out value, so its earlier false
            // assignment has no effect.
            DocumentDispositionCode documentDispositionCode = dp.DecodeRequestDirectives(xmlDocument, out siamDirectiveList, out bRollback, SiamRequestDirectiveType.EXEC);

            if (documentDispositionCode != DocumentDispositionCode.OK)
            {
                State.logger.verbose("execRequestDirectives failed to process input");
                xmlResponse = "";
                return (int)documentDispositionCode;
            }

            if (bRollback)
            {
                State.logger.verbose("We don't support rollback currently, failing the request.");
                xmlResponse = "";
                return (int)DocumentDispositionCode.E_INVALID_DATA;
            }

            var ret = new SiamExecResponse()
            {
                responses = new List<SiamExecResponseMethodItem>()
            };

            // Returns the serializer's code cast to int; xmlResponse is set by toXml.
            return (int)ret.toXml(DocumentDispositionCode.OK, out xmlResponse);

        }
    };
}
