using System;
using System.Net;
using System.IO;

using DRAVEVIO.PCM.PCMInterfaces.Communication;

namespace DRAVEVIO.PCM.DRCON
{
		//-------------------------------------------------------------------------------------
		// ASerieHeader
		//-------------------------------------------------------------------------------------
		internal class ASerieHeader
		{
			//******************************************************************
			// Implement variables here.
			//******************************************************************
			/// <summary>
			/// Raw header fields in host byte order, filled by Parse. Until Parse runs they are
			/// zero, except triggeringExternal, which is -1.
			/// </summary>
			protected int			analogChannelTriggering;
			protected int			digitalChannelTriggering;
			protected int			triggeringExternal;
			protected int			miscTriggering;
			protected int			taskSamples;
			protected int			triggeringPoint;
			protected int			recordingLength;
			protected int			extensionRecording;
            protected int            usedAnalogChannels;
            protected TimeStamp      triggerPoint;


			//******************************************************************
			// Implement methods here.
			//******************************************************************
			//------------------------------------------------------------------
			// Constructor
			//------------------------------------------------------------------
			public ASerieHeader()
			{
				// -1 means no external trigger; Parse sets it to 1 when the external-trigger bit
				// is set.
				triggeringExternal = -1;
			}
			//------------------------------------------------------------------
			// Extension Recording
			//------------------------------------------------------------------
			public bool ExtensionRecording
			{
				get 
				{ 
					if (extensionRecording != 0) 
					{	
						// We have extension recording
						return true; 
					}
					return false;
				}
			}
			//------------------------------------------------------------------
			// record length
			//------------------------------------------------------------------
			public int RecordingLength
			{
				get { return recordingLength; }
			}
			//------------------------------------------------------------------
			// sampling rate
			//------------------------------------------------------------------
			public int TaskSamples
			{
				get { return taskSamples; }
			}
			//------------------------------------------------------------------
			// used analog channels
			//------------------------------------------------------------------
			public int UsedAnalogChannels
			{
				get { return usedAnalogChannels; }
			}
			//------------------------------------------------------------------
			// trigger time stamp
			//------------------------------------------------------------------
			public TimeStamp TriggeringTime
			{
				get { return triggerPoint; }
			}
			//------------------------------------------------------------------
			// Trigger Point sign
			//------------------------------------------------------------------
			public int TriggeringPoint
			{
				get { return triggeringPoint; }
			}

			//------------------------------------------------------------------
			// Trigger Channel analog
			//------------------------------------------------------------------
			public int TriggeringChannelA
			{
				get 
				{ 
					// Check our analog trigger mask
					for (int channel=1, mask=1; channel<16; channel++, mask <<=1)
					{
						if (( analogChannelTriggering & mask) != 0)
						{
							return channel;
						}
					}
					return -1;
				}
			}
			//------------------------------------------------------------------
			// Trigger Channel external
			//------------------------------------------------------------------
			public int TriggeringExternal
			{
				get { return triggeringExternal; }
				set { triggeringExternal = value; }
			}

			//------------------------------------------------------------------
			// Trigger Channel digital
			//------------------------------------------------------------------
			public int TriggeringChannelD
			{
				get 
				{ 
					// Check our digital trigger mask
					for (int channel=1, mask=1; channel<16; channel++, mask <<=1)
					{
						if (( digitalChannelTriggering & mask) != 0)
						{
							return channel;
						}
					}
					return -1;
				}
			}

			//------------------------------------------------------------------
			// Parse()
			// - Reads the main header info to variables
			//------------------------------------------------------------------
			public void Parse(PCMFileDescription fd)
			{
				// Create our own memory stream
				MemoryStream	stream = new MemoryStream(fd.Bytes, 0, fd.Bytes.Length);
				// The header is a sequence of 16-bit big-endian words, each value word preceded by
				// a label word that is skipped. The reads must keep this exact order; dropping one
				// skip shifts every later field.
				BinaryReader	reader = new BinaryReader(stream);

                // The recorded info is a string for 4 Bytes: DISTURBANCE_RECORDING,
                //	What we are actually interested in is reading the rest bit by bit as values.
			
                // Move over the string info
                reader.ReadInt16();				

                // read Analog Channel Trigger masked word
                analogChannelTriggering = System.Net.IPAddress.NetworkToHostOrder(reader.ReadInt16());

                // Move over to the Digital Channel Trigger masked word
                reader.ReadInt16();				
                // read Digital Channel Trigger masked word
                digitalChannelTriggering = System.Net.IPAddress.NetworkToHostOrder(reader.ReadInt16());

                // Move over to miscellaneous stuff
                reader.ReadInt16();
                // Skip the 1st byte
                reader.ReadByte();

                //Following bits are available:
                // 6:  Always set
                // 5:  Runtime modification
                // 4:  Debugging mode
                // 3:  Alarm information available
                // 2:  Upload executed
                // 1:  Record triggered
                // 0:  External trigger active
                miscTriggering = 1 & reader.ReadByte();
                // Init triggeringExternal to -1
                triggeringExternal = -1;

                // If we got triggered externally
                if ( miscTriggering != 0 )
                {
                    // Assigned through the property; the value is 1 whenever bit 0 of the misc
                    // byte is set.
                    TriggeringExternal = 1;
                }

                // Move over to the Task measurements done in this Interval
                reader.ReadInt16();
                // Read the Task Samples
                taskSamples = System.Net.IPAddress.NetworkToHostOrder(reader.ReadInt16());

                // Move over to the Trigger Point
                reader.ReadInt16();
                // Read the Trigger Point
                triggeringPoint = System.Net.IPAddress.NetworkToHostOrder(reader.ReadInt16());	

                // Move over to Recording length 
                reader.ReadInt16();
                // Read the recording length
                recordingLength = System.Net.IPAddress.NetworkToHostOrder(reader.ReadInt16());		

                // Move over to the 1st byte of the trigger point time stamp
                reader.ReadInt16();
			
                // The 1st byte is reserved for the saving errors, skip that
                reader.ReadByte();
                // second is for extension recording
                extensionRecording = 1 & reader.ReadByte();

                // Timestamp bytes: hour and minute masked to 5 and 6 bits, then milliseconds as an
                // unsigned word. For example 0x7530 = 30000 gives 30.000 seconds.
                triggerPoint = new TimeStamp();

                // read the time, data is in only 5 bits
                triggerPoint.Hour = reader.ReadByte() & 0x1f;
                // Only 6 bits for minutes
                triggerPoint.Minutes = reader.ReadByte() & 0x3f;
                // Seconds are UInt16
                UInt16 tempSeconds = (UInt16) System.Net.IPAddress.NetworkToHostOrder(reader.ReadInt16());
                // Seconds are stored in milliseconds
                triggerPoint.Seconds = tempSeconds / 1000m;
			
                // For the date we have first and byte
                reader.ReadByte();
                // Last 7 bits for 2 digit year, so add to 2000
                triggerPoint.Year = 2000 + (reader.ReadByte() & 0x7f);
                // Last 4 bits for month
                triggerPoint.Month = reader.ReadByte() & 0x0f;
                // Last 5 bits for Day
                triggerPoint.Day = reader.ReadByte() & 0x1f;

                // Get The few unused words between 
                reader.ReadInt16();

                // 1st 2 Uint8 are reserved for VLF measuring analog channels 
                usedAnalogChannels = IPAddress.NetworkToHostOrder(reader.ReadInt16());
			}
		}
	}
