namespace BelveTia
{
    /// <summary>
    /// The parameter types of VelviVel's public methods. Each value is the one sent to the reader.
    /// </summary>
    public class Types
    {
        /// <summary>
        /// These are the Gen2 memory bank numbers, 0 to 3.
        /// </summary>
        public enum MemBankType
        {
            RESERVED = 0,
            EPC = 1,
            TID = 2,
            USER = 3,
        }

        public enum TargetType
        {
            S0 = 0,
            S1 = 1,
            S2 = 2,
            S3 = 3,
            /// <summary>
            /// SL follows the four session flags, matching the Gen2 Select target code 4.
            /// </summary>
            SL = 4,
        }

        public enum ActionType
        {
            A0 = 0,
            A1 = 1,
            A2 = 2,
            A3 = 3,
            A4 = 4,
            A5 = 5,
            A6 = 6,
            A7 = 7,
        }

        /// <summary>
        /// No region is 0: GetRegion reads 0 as no reply.
        /// </summary>
        public enum RegionType
        {
            REGION_US = 0x21,
            REGION_US_NARROW = 0x22,
            REGION_EUROPE = 0x31,
            REGION_JAPAN = 0x41,
            REGION_CHINA2 = 0x52,
            REGION_BRAZIL = 0x61,
        }

        public enum SessionType
        {
            S0 = 0,
            S1 = 1,
            S2 = 2,
            S3 = 3,
        }

        /// <summary>
        /// This is the one-bit DR field: 0 means 8 and 1 means 64/3.
        /// </summary>
        public enum DRType
        {
            DR_8 = 0,
            DR_64_3 = 1,
        }

        /// <summary>
        /// This is the two-bit M field, so the value is the field code, not the Miller factor.
        /// </summary>
        public enum MType
        {
            M1 = 0,
            M2 = 1,
            M4 = 2,
            M8 = 3,
        }

        public enum TRextType
        {
            NoPilot = 0,
            Pilot = 1,
        }

        /// <summary>
        /// There is no 1 because in the Gen2 Query Sel field both 0 and 1 mean All.
        /// </summary>
        public enum SelType
        {
            ALL = 0,
            NOT_SL = 2,
            SL = 3,
        }

        public enum TargetABType
        {
            A = 0,
            B = 1,
        }

        /// <summary>
        /// The implicit values run from Q0 = 0 to Q15 = 15 and fill the four-bit Q field.
        /// </summary>
        public enum QType
        {
            Q0, Q1, Q2, Q3, Q4, Q5, Q6, Q7, Q8, Q9, Q10, Q11, Q12, Q13, Q14, Q15,
        }

        public enum AntiCollisionMode
        {
            FIXED_Q = 0,
            DYNAMIC_Q = 1,
        }

        /// <summary>
        /// The implicit values start at 0, six rates per encoding. Inserting a member shifts every
        /// later value sent to the reader.
        /// </summary>
        public enum ModulationMode
        {
            FM0_40kHz, FM0_80kHz, FM0_160kHz, FM0_250kHz, FM0_320kHz, FM0_640kHz,
            M2_40kHz, M2_80kHz, M2_160kHz, M2_250kHz, M2_320kHz, M2_640kHz,
            M4_40kHz, M4_80kHz, M4_160kHz, M4_250kHz, M4_320kHz, M4_640kHz,
            M8_40kHz, M8_80kHz, M8_160kHz, M8_250kHz, M8_320kHz, M8_640kHz,
            High_Speed,
            High_Sensitivity,
        }
    }
}
