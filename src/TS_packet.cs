using System;
using System.Runtime.InteropServices;

namespace OneDrive
{
    public static class TS_packet
    {
        /// <summary>
        /// The start of a 188-byte MPEG-TS packet as Marshal.PtrToStructure reads it: the 4-byte
        /// header, then, for a TOT, the pointer field, table_id, section_length and the JST time.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TOT_transport_packet
        {
            public byte sync_byte;
            public byte pid_high;
            public byte pid_low;
            public byte control;
            public byte pointer_field;
            public byte table_id;
            public byte section_length_high;
            public byte section_length_low;
            public byte mjd_high;
            public byte mjd_low;
            public byte hour;
            public byte minute;
            public byte second;

            public bool IsSync { get { return sync_byte == 0x47; } }

            public int PID { get { return ((pid_high & 0x1F) << 8) | pid_low; } }

            public bool IsTOT { get { return IsSync && PID == 0x0014 && table_id == 0x73; } }

            /// <summary>
            /// The 16-bit Modified Julian Date (day 0 is 1858-11-17), then hh mm ss in BCD.
            /// </summary>
            public DateTime JST_time
            {
                get
                {
                    return new DateTime(1858, 11, 17).AddDays((mjd_high << 8) | mjd_low)
                        .Add(new TimeSpan(Bcd(hour), Bcd(minute), Bcd(second)));
                }
            }

            static int Bcd(byte b)
            {
                return (b >> 4) * 10 + (b & 0x0F);
            }
        }
    }
}
