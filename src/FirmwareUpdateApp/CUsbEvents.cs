/*
 * Coordinates firmware updates over USB for a mouse and several dongles, each with one or two
 * MCUs, and for units already in DFU mode. The constructor reads the header of each bundled image
 * and builds one object per unit. All of these objects report through OnEventsCallBack, which only
 * stores the latest event code, type and message. The caller forwards window handles, window
 * messages and timer ticks, and calls usbProcess repeatedly. After each unit's OnMainProcess,
 * eventsCodeProcess consumes the stored event, refreshes version info and, while an update runs,
 * picks the next unit to flash; print_log and setBarPos publish the results in msgInfo and
 * barStep.
 */
using System;
using System.Windows.Forms;

using jalroRio;

namespace FirmwareUpdateApp
{
	class CUsbEvents
	{
		/// <summary>
		/// Code of the last event reported by any unit; eventsCodeProcess acts on it and then sets
		/// it back to 0.
		/// </summary>
		public int eventsCode;
		public int eventsType;
		/// <summary>
		/// Text payload of that event. Depending on the code it holds a PID, a step position or
		/// '#'-separated fields, and it is parsed with uint.Parse or Int32.Parse, which throw on
		/// text that is not a number.
		/// </summary>
		public string eventsMessage;
		/// <summary>
		/// Set to true each time print_log writes msgInfo, so the reader of msgInfo can tell new
		/// text is ready.
		/// </summary>
		public bool msgUpdateFlag;
		public string msgInfo;
		/// <summary>
		/// Set to true by setBarPos whenever barStep is written.
		/// </summary>
		public bool barUpdateFlag;
		public int barStep;
		/// <summary>
		/// True when every unit that print_log listed runs the same version as its image; it is
		/// also true when no unit is listed at all.
		/// </summary>
		public bool finishFlag;
		public bool foundUsbFlag;

		/// <summary>
		/// Selection mode. AUTO lets FirmwareUpdateProcess choose units, eventsCodeProcess also
		/// branches on DONGLE, and NONE means idle.
		/// </summary>
		wanidef.update_type_t updateSelectType;
		/// <summary>
		/// The unit being flashed now. FirmwareUpdateProcess sets it to NONE first and then fills
		/// in the first candidate, and print_log picks its status text from it.
		/// </summary>
		wanidef.update_device_t updateDeviceType;
		/// <summary>
		/// While true, every device, dongle or DFU info event runs FirmwareUpdateProcess again, so
		/// freshly reported unit info feeds the next selection.
		/// </summary>
		bool dfuStartFlag;
		/// <summary>
		/// MCU1 PID of the dongle chosen for update, even when its MCU2 is flashed. finishOneUpdate
		/// and reStartFirmwareUpdate compare it with each dongle's mcu1Info.pid to find the unit.
		/// </summary>
		uint currentDfuPID;
		/// <summary>
		/// Set when a DFU end event other than "1" arrives in AUTO mode, which keeps the following
		/// DFU start from resetting the bar to 0; FirmwareUpdateProcess clears it.
		/// </summary>
		bool bootloaderUpdateFinishFlag;
		string newbootloaderVersion;
		/// <summary>
		/// First '#' field of the last DFU updating event; it is reset to 0 on DFU end.
		/// </summary>
		int dfu_updating_Codetype;
		/// <summary>
		/// Divisor base for the progress bar outside AUTO mode; setBarPos needs it to be at least
		/// 59.
		/// </summary>
		uint barMaxNumber;
		int barIndex;
		
		/// <summary>
		/// These make sure bl_size is taken off barMaxNumber only once for each MCU in DONGLE mode.
		/// </summary>
		bool mcu1UpdateStartFlag;
		bool mcu2UpdateStartFlag;

		/// <summary>
		/// Image headers filled by loadHexFileInfo in the constructor; their app_version is the
		/// target each present unit is compared with.
		/// </summary>
		public wanidef.dfu_file_head_t norDongleMcu1HexInfo;
		public wanidef.dfu_file_head_t dongleMcu1HexInfo;
		public wanidef.dfu_file_head_t dongleMcu2HexInfo;
		public wanidef.dfu_file_head_t dongle2Mcu1HexInfo;
		public wanidef.dfu_file_head_t dongle2Mcu2HexInfo;
		public wanidef.dfu_file_head_t deviceMcu1HexInfo;
		public wanidef.dfu_file_head_t deviceMcu2HexInfo;

		/// <summary>
		/// Shared image buffers. readHexFromRc reloads them for every unit chosen, so a retry
		/// through reStartFirmwareUpdate sends whatever image was read last.
		/// </summary>
		CNorsarioHex norsarioMcu1Hex = new CNorsarioHex();
		CNorsarioHex norsarioMcu2Hex = new CNorsarioHex();

		/// <summary>
		/// Units reached through their normal VID/PID pairs; each reports its MCU info through
		/// OnEventsCallBack.
		/// </summary>
		CNorsarioDevice norsarioDevice;
		CNorsarioDongle norsarioDongle1;
		CNorsarioDongle norsarioDongle2;
		CNorsarioDongle norsarioNorDongle;

		/// <summary>
		/// Units reached through DFU VID/PID pairs, for hardware that is already in DFU mode.
		/// </summary>
		CUsbDfu norDongleDFU;
		CUsbDfu dongle1DFU;
		CUsbDfu dongle2DFU;
		CUsbDfu deviceDFU;

		/// <summary>
		/// Order matters here: the image headers must be loaded and every unit built before
		/// print_log runs, because print_log reads all of them without null checks.
		/// </summary>
		public CUsbEvents()
		{
			this.msgUpdateFlag = true;
			this.msgInfo = "Morgan";

			this.barUpdateFlag = true;
			this.barStep = 0;

			/* load the device firmware info */
			norsarioMcu1Hex.loadHexFileInfo(wanidef.DEVICE_MCU1_PID, ref deviceMcu1HexInfo);
			norsarioMcu1Hex.loadHexFileInfo(wanidef.DEVICE_MCU2_PID, ref deviceMcu2HexInfo);

			/* load the dongle firmware info */
			norsarioMcu1Hex.loadHexFileInfo(wanidef.DONGLE_MCU1_PID, ref dongleMcu1HexInfo);
			// Dongle1 and Dongle2 load their MCU2 info with the same key, 0x6f0, so both read the
			// same image header.
			norsarioMcu1Hex.loadHexFileInfo(wanidef.DONGLE_MCU2_PID, ref dongleMcu2HexInfo);
			norsarioMcu1Hex.loadHexFileInfo(wanidef.DONGLE2_MCU1_PID, ref dongle2Mcu1HexInfo);
			norsarioMcu1Hex.loadHexFileInfo(wanidef.DONGLE2_MCU2_PID, ref dongle2Mcu2HexInfo);
			norsarioMcu1Hex.loadHexFileInfo(wanidef.NORDONGLE_PID, ref norDongleMcu1HexInfo);

			norsarioDevice = new CNorsarioDevice(wanidef.DEVICE_MCU1_PID,
										 wanidef.DEVICE_MCU1_USB_VID,
										 wanidef.DEVICE_MCU1_USB_PID,
										 wanidef.USB_DATA_INTERFACE);

			// The handler is attached before CheckDevicePresentVIDPID runs, so any event that call
			// raises is stored; the same order is kept for every unit below.
			norsarioDevice.eventsCallBack += new CNorsarioDevice.onEventsCallBack_T(OnEventsCallBack);
			norsarioDevice.CheckDevicePresentVIDPID();

			norsarioNorDongle = new CNorsarioDongle(wanidef.NORDONGLE_PID,
											wanidef.NORDONGLE_MCU1_USB_VID,
											wanidef.NORDONGLE_MCU1_USB_PID,
											wanidef.USB_DATA_INTERFACE);
			norsarioNorDongle.eventsCallBack += new CNorsarioDongle.onEventsCallBack_T(OnEventsCallBack);
			norsarioNorDongle.CheckDevicePresentVIDPID();

			norsarioDongle1 = new CNorsarioDongle(wanidef.DONGLE_MCU1_PID,
										  wanidef.DONGLE_MCU1_USB_VID,
										  wanidef.DONGLE_MCU1_USB_PID,
										  wanidef.USB_DATA_INTERFACE);
			norsarioDongle1.eventsCallBack += new CNorsarioDongle.onEventsCallBack_T(OnEventsCallBack);
			norsarioDongle1.CheckDevicePresentVIDPID();

			norsarioDongle2 = new CNorsarioDongle(wanidef.DONGLE2_MCU1_PID,
										  wanidef.DONGLE2_MCU1_USB_VID,
										  wanidef.DONGLE2_MCU1_USB_PID,
										  wanidef.USB_DATA_INTERFACE);
			norsarioDongle2.eventsCallBack += new CNorsarioDongle.onEventsCallBack_T(OnEventsCallBack);
			norsarioDongle2.CheckDevicePresentVIDPID();

			norDongleDFU = new CUsbDfu(wanidef.NORDONGLE_MCU1_DFUUSB_VID,
									   wanidef.NORDONGLE_MCU1_DFUUSB_PID,
									   wanidef.USB_DATA_INTERFACE);

			norDongleDFU.eventsCallBack += new CUsbDfu.onEventsCallBack_T(OnEventsCallBack);
			norDongleDFU.CheckDevicePresentVIDPID();

			dongle1DFU = new CUsbDfu(wanidef.DONGLE_MCU1_DFUUSB_VID,
									 wanidef.DONGLE_MCU1_DFUUSB_PID,
									 wanidef.USB_DATA_INTERFACE);
			dongle1DFU.eventsCallBack += new CUsbDfu.onEventsCallBack_T(OnEventsCallBack);
			dongle1DFU.CheckDevicePresentVIDPID();

			deviceDFU = new CUsbDfu(wanidef.DEVICE_MCU1_DFUUSB_VID,
									wanidef.DEVICE_MCU1_DFUUSB_PID,
									wanidef.USB_DATA_INTERFACE);
			deviceDFU.eventsCallBack += new CUsbDfu.onEventsCallBack_T(OnEventsCallBack);
			deviceDFU.CheckDevicePresentVIDPID();

			// Start idle, with nothing selected and no update running, so FirmwareUpdateProcess
			// does nothing until startAutoUpdate.
			updateSelectType = wanidef.update_type_t.UPDATE_TYPE_IS_NONE;
			updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_NONE;

			dfuStartFlag = false;
			this.finishFlag = false;
			this.foundUsbFlag = false;

			// Builds the first status text from whatever the presence checks above reported.
			print_log("");
		}

		/* the function is for Windows application internal events */
		public void RegisterHandle(IntPtr handle)
		{
			// Every unit gets the same window handle; the null checks skip units that were never
			// built.
			if (norsarioDevice != null)
				norsarioDevice.RegisterHandle(handle);
			if (norsarioDongle1 != null)
				norsarioDongle1.RegisterHandle(handle);
			if (norsarioDongle2 != null)
				norsarioDongle2.RegisterHandle(handle);
			if (norsarioNorDongle != null)
				norsarioNorDongle.RegisterHandle(handle);
			if (deviceDFU != null)
				deviceDFU.RegisterHandle(handle);
			if (dongle1DFU != null)
				dongle1DFU.RegisterHandle(handle);
			if (dongle2DFU != null)
				dongle2DFU.RegisterHandle(handle);
			if (norDongleDFU != null)
				norDongleDFU.RegisterHandle(handle);
		}

		/// <summary>
		/// 这个函数用来给USB设备消息提供一个通道，USB正常消息可以通过此函数传递下去
		/// </summary>
		public void ParseMessages(ref System.Windows.Forms.Message m)
		{
			// The same Message is passed by ref to each unit in turn, so any change one unit makes
			// to it is what the next unit sees.
			if (norsarioDevice != null)
				norsarioDevice.ParseMessages(ref m);

			if (norsarioDongle1 != null)
				norsarioDongle1.ParseMessages(ref m);

			if (norsarioDongle2 != null)
				norsarioDongle2.ParseMessages(ref m);

			if (norsarioNorDongle != null)
				norsarioNorDongle.ParseMessages(ref m);

			if (deviceDFU != null)
				deviceDFU.ParseMessages(ref m);

			if (dongle1DFU != null)
				dongle1DFU.ParseMessages(ref m);

			if (dongle2DFU != null)
				dongle2DFU.ParseMessages(ref m);

			if (norDongleDFU != null)
				norDongleDFU.ParseMessages(ref m);
		}

		/// <summary>
		/// Rebuilds msgInfo from scratch on each call. For each unit whose pid is nonzero it adds a
		/// numbered line with its current and image versions, and any mismatch clears finishFlag.
		/// If no line was added, it lists the image versions and asks for a device. Otherwise it
		/// sets foundUsbFlag and ends with the done text, with msg when msg is not empty, or with a
		/// status chosen by updateDeviceType. A finished state also clears dfuStartFlag.
		/// </summary>
		public void print_log(string msg)
		{
			string str = "";
			// i numbers the unit lines and, by staying at 1, shows that no unit was found; idx
			// numbers the image list.
			int i = 0x01;
			int idx = 0x01;

			finishFlag = true;

			if(norsarioDevice.mcu1Info.pid != 0)
			{
				str = str + (i++).ToString() + ". Mouse MCU1's version:";
				// Only the low 16 bits of each version word are passed to the formatter.
				str = str + wanisharetoall.get_bcmVersionString((UInt16)(norsarioDevice.mcu1Info.version)) + ",";
				str = str + "The latest version: " + wanisharetoall.get_bcmVersionString((UInt16)(deviceMcu1HexInfo.app_version)) + "\n\r";
				if(norsarioDevice.mcu1Info.version != deviceMcu1HexInfo.app_version)
					finishFlag = false;
			}
			if(norsarioDevice.mcu2Info.pid != 0)
			{
				str = str + (i++).ToString() + ". Mouse MCU2's version:";
				str = str + wanisharetoall.get_bcmVersionString((UInt16)(norsarioDevice.mcu2Info.version)) + ",";
				str = str + "The latest version: " + wanisharetoall.get_bcmVersionString((UInt16)(deviceMcu2HexInfo.app_version)) + "\n\r";
				if (norsarioDevice.mcu2Info.version != deviceMcu2HexInfo.app_version)
					finishFlag = false;
			}
			if(norsarioDongle1.mcu1Info.pid != 0)
			{
				str = str + (i++).ToString() + ". 8K Dongle1 MCU1's version:";
				str = str + wanisharetoall.get_bcmVersionString((UInt16)(norsarioDongle1.mcu1Info.version)) + ",";
				str = str + "The latest version: " + wanisharetoall.get_bcmVersionString((UInt16)(dongleMcu1HexInfo.app_version)) + "\n\r";
				if (norsarioDongle1.mcu1Info.version != dongleMcu1HexInfo.app_version)
					finishFlag = false;
			}
			if(norsarioDongle1.mcu2Info.pid != 0)
			{
				str = str + (i++).ToString() + ". 8K Dongle1 MCU2's version:";
				str = str + wanisharetoall.get_bcmVersionString((UInt16)(norsarioDongle1.mcu2Info.version)) + ",";
				str = str + "The latest version: " + wanisharetoall.get_bcmVersionString((UInt16)(dongleMcu2HexInfo.app_version)) + "\n\r";
				if (norsarioDongle1.mcu2Info.version != dongleMcu2HexInfo.app_version)
					finishFlag = false;
			}
			if(norsarioDongle2.mcu1Info.pid != 0)
			{
				str = str + (i++).ToString() + ". Dongle2 MCU1's version:";
				str = str + wanisharetoall.get_bcmVersionString((UInt16)(norsarioDongle2.mcu1Info.version)) + ",";
				str = str + "The latest version: " + wanisharetoall.get_bcmVersionString((UInt16)(dongle2Mcu1HexInfo.app_version)) + "\n\r";
				if (norsarioDongle2.mcu1Info.version != dongle2Mcu1HexInfo.app_version)
					finishFlag = false;
			}
			if(norsarioDongle2.mcu2Info.pid != 0)
			{
				str = str + (i++).ToString() + ". Dongle2 MCU2's version:";
				str = str + wanisharetoall.get_bcmVersionString((UInt16)(norsarioDongle2.mcu2Info.version)) + ",";
				str = str + "The latest version: " + wanisharetoall.get_bcmVersionString((UInt16)(dongleMcu2HexInfo.app_version)) + "\n\r";
				if (norsarioDongle2.mcu2Info.version != dongleMcu2HexInfo.app_version)
					finishFlag = false;
			}
			if(norsarioNorDongle.mcu1Info.pid != 0)
			{
				str = str + (i++).ToString() + ". 1K Dongle's version:";
				str = str + wanisharetoall.get_bcmVersionString((UInt16)(norsarioNorDongle.mcu1Info.version)) + ",";
				str = str + "The latest version: " + wanisharetoall.get_bcmVersionString((UInt16)(norDongleMcu1HexInfo.app_version)) + "\n\r";
				if (norsarioNorDongle.mcu1Info.version != norDongleMcu1HexInfo.app_version)
					finishFlag = false;
			}
			// i still at 1 means no unit reported a nonzero pid, so finishFlag is still true on
			// this path too.
			if(i == 0x01)
			{
				str = "The latest firmware version are below:\n\r";
				str = str + (idx++) + ". Mouse MCU1 : " + wanisharetoall.get_bcmVersionString((UInt16)(deviceMcu1HexInfo.app_version)) + "\n\r";
				str = str + (idx++) + ". Mouse MCU2 : " + wanisharetoall.get_bcmVersionString((UInt16)(deviceMcu2HexInfo.app_version)) + "\n\r";
				str = str + (idx++) + ". 8K Dongle MCU1:" + wanisharetoall.get_bcmVersionString((UInt16)(dongleMcu1HexInfo.app_version)) + "\n\r";
				str = str + (idx++) + ". 8KP Dongle MCU1:" + wanisharetoall.get_bcmVersionString((UInt16)(dongle2Mcu1HexInfo.app_version)) + "\n\r";
				str = str + (idx++) + ". 8K Dongle MCU2:" + wanisharetoall.get_bcmVersionString((UInt16)(dongleMcu2HexInfo.app_version)) + "\n\r";
				str = str + (idx++) + ". 1K Dongle:" + wanisharetoall.get_bcmVersionString((UInt16)(norDongleMcu1HexInfo.app_version)) + "\n\r";

				str = str + "\n\r\n\r\n\r\n\r";
				str = str + "Please plug in the device or dongle into the USB port of this PC";
			}
			else
			{
				foundUsbFlag = true;

				str = str + "\n\r\n\r";
				if(finishFlag)
				{
					str = str + "Firmware all are the latest version.\n\r";
					str = str + "1 Press [OK] to exit";
				}
				else
				{
					// An empty msg means the status line comes from the unit being flashed; the
					// NONE case asks the user to start.
					if (msg == "")
					{
						switch (updateDeviceType)
						{
							case wanidef.update_device_t.UPDATE_DEVICE_IS_NONE:
								str = str + "Please press [OK] to start firmware update or press [Abort] to exit";
								break;
							case wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1:
								str = str + "Updating the dongle's firmware,Please don't remove the dongle";
								break;
							case wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU2:
								str = str + "Updating the dongle's MCU2 firmware,Please don't remove the dongle";
								break;
							case wanidef.update_device_t.UPDATE_DEVICE_IS_WIRELESS_MCU1:
								str = str + "Updating the wireless device's firmware,Please don't remove the dongle";
								break;
							case wanidef.update_device_t.UPDATE_DEVICE_IS_WIRELESS_MCU2:
								str = str + "Updating the wireless device's MCU2 firmware,Please don't remove the dongle";
								break;
							case wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU1:
								str = str + "Updating the device's firmware,Please don't remove the device";
								break;
							case wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU2:
								str = str + "Updating the device's MCU2 firmware,Please don't remove the device";
								break;
							default:
								break;
						}
					}
					else
						str = str + msg;
				}
			}

			
			msgInfo = str;
			msgUpdateFlag = true;

			// Clearing dfuStartFlag once all versions match stops info events from running
			// FirmwareUpdateProcess again.
			if(finishFlag)
				dfuStartFlag = false;
		}

		/// <summary>
		/// Handles the one event stored by OnEventsCallBack, then clears eventsCode, so the same
		/// event is not handled again when usbProcess calls this after the next unit.
		/// </summary>
		void eventsCodeProcess()
		{
			switch(eventsCode)
			{
				// Device and dongle info events: while an update runs, the next unit is chosen
				// with the fresh info, then the status is redrawn.
				case (int)wanidef.EVENTCODE.GET_USB_DEVICE_INFO_EVENT:
					if (dfuStartFlag)
						FirmwareUpdateProcess();
					print_log("");
					break;
				case (int)wanidef.EVENTCODE.GET_USB_DONGLE_INFO_EVENT:
					if (dfuStartFlag)
						FirmwareUpdateProcess();
					print_log("");
					break;
				case (int)wanidef.EVENTCODE.GET_USB_DFU_INFO_EVENT:
					// The message is the PID of a unit seen in DFU mode; uint.Parse throws if it
					// is not a decimal number.
					uint pid = uint.Parse(eventsMessage);
					// The matching unit gets that PID and dfuInAnotherUSBFlag. The flag stops
					// FirmwareUpdateProcess from starting that unit through its version-mismatch
					// branch, while its dfumode branch still applies.
					if (pid == wanidef.DEVICE_MCU1_PID)
					{
						norsarioDevice.mcu1Info.pid = pid;
						norsarioDevice.dfuInAnotherUSBFlag = true;
					}
					if(pid == wanidef.NORDONGLE_PID)
					{
						norsarioNorDongle.mcu1Info.pid = pid;
						norsarioNorDongle.dfuInAnotherUSBFlag = true;
					}
					if (pid == wanidef.DONGLE_MCU1_PID)
					{
						norsarioDongle1.mcu1Info.pid = pid;
						norsarioDongle1.dfuInAnotherUSBFlag = true;
					}
					if (pid == wanidef.DONGLE2_MCU1_PID)
					{
						norsarioDongle2.mcu1Info.pid = pid;
						norsarioDongle2.dfuInAnotherUSBFlag = true;
					}
					if (dfuStartFlag)
						FirmwareUpdateProcess();
					print_log("");
					break;
				case (int)wanidef.EVENTCODE.DFU_START_EVENT:
					// In AUTO mode the bar restarts at 0 for a start message of "4", or when no
					// bootloader pass has just ended; after a bootloader pass the bar keeps its
					// position for the application pass.
					if(updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_AUTO)
					{
						if (eventsMessage == "4")
						{
							setBarPos(0);
						}
						else
						{
							if(bootloaderUpdateFinishFlag == false)
							{
								setBarPos(0);
							}
						}

					}
					else if(updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_DONGLE)
					{
						// In DONGLE mode, the first start for each MCU takes the image's bl_size
						// off barMaxNumber unless the message is "4".
						if(updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1)
						{
							if(mcu1UpdateStartFlag == false)
							{
								mcu1UpdateStartFlag = true;
								if (eventsMessage != "4")
								{
									barMaxNumber -= norsarioMcu1Hex.hexInfo.bl_size;
								}
							}
						}
						if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU2)
						{
							if (mcu2UpdateStartFlag == false)
							{
								mcu2UpdateStartFlag = true;
								if (eventsMessage != "4")
								{
									barMaxNumber -= norsarioMcu2Hex.hexInfo.bl_size;
								}
							}
						}
					}
					
					print_log("");
					break;
				case (int)wanidef.EVENTCODE.DFU_UPDATING_EVENT:
					// The message is '#'-separated and only the first field, a number, is kept;
					// without any '#' the whole message is parsed.
					string[] tmpStr = eventsMessage.Split('#');
					dfu_updating_Codetype = Int32.Parse(tmpStr[0]);
					print_log("");
					break;
				case (int)wanidef.EVENTCODE.DFU_STEP_EVENT:
					// Step events carry the bar position as a decimal integer and do not call
					// print_log.
					int pos = Int32.Parse(eventsMessage);
					setBarPos(pos);
					break;
				case (int)wanidef.EVENTCODE.DFU_END_EVENT:
					dfu_updating_Codetype = 0;

					// A first '#' field of "1" ends an application pass; any other value ends a
					// bootloader pass.
					string[] tmpStr1 = eventsMessage.Split('#');
					if (updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_AUTO)
					{
						if (tmpStr1[0] == "1")		// this is for application code finish change
						{
							bootloaderUpdateFinishFlag = false;
							setBarPos(100);
							// finishOneUpdate marks the unit current and stops it before
							// FirmwareUpdateProcess looks for the next one, so the same unit is
							// not picked again.
							finishOneUpdate();
							FirmwareUpdateProcess();
						}
						else						// this is for bootloader code dfu
						{
							bootloaderUpdateFinishFlag = true;
						}
						print_log("");
					}
					else if(updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_DONGLE)
					{
						// The same finish-then-select order is used as in AUTO mode.
						finishOneUpdate();
						FirmwareUpdateProcess();
						if(updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_NONE)
							setBarPos(100);
					}

					break;
				// Fail, timeout, app version and wireless events do nothing beyond the clearing of
				// eventsCode below.
				case (int)wanidef.EVENTCODE.DFU_FAIL_EVENT:
					break;
				case (int)wanidef.EVENTCODE.DFU_TIMEOUT:
					break;
				case (int)wanidef.EVENTCODE.DFU_APPVERSION:
					break;
				case (int)wanidef.EVENTCODE.DFU_WIRELESS_INTO_DFU:
					break;
				default:
					break;
			}

			eventsCode = 0;
		}

		/// <summary>
		/// Runs one pass over every built unit in a fixed order: the four normal units first, then
		/// the DFU units. eventsCodeProcess follows each OnMainProcess, so an event raised by one
		/// unit is handled before the next unit can overwrite the stored fields. If a unit raises
		/// several events in one OnMainProcess, only the last is seen.
		/// </summary>
		public void usbProcess()
		{
			if (norsarioDevice != null)
			{
				norsarioDevice.OnMainProcess();
				eventsCodeProcess();
			}

			if(norsarioDongle1 != null)
			{
				norsarioDongle1.OnMainProcess();
				eventsCodeProcess();
			}

			if (norsarioDongle2 != null)
			{
				norsarioDongle2.OnMainProcess();
				eventsCodeProcess();
			}

			if (norsarioNorDongle != null)
			{
				norsarioNorDongle.OnMainProcess();
				eventsCodeProcess();
			}

			if (norDongleDFU != null)
			{
				norDongleDFU.OnMainProcess();
				eventsCodeProcess();
			}

			if (dongle1DFU != null)
			{
				dongle1DFU.OnMainProcess();
				eventsCodeProcess();
			}

			if (dongle2DFU != null)
			{
				dongle2DFU.OnMainProcess();
				eventsCodeProcess();
			}

			if (deviceDFU != null)
			{
				deviceDFU.OnMainProcess();
				eventsCodeProcess();
			}
		}

		/// <summary>
		/// Forwards the timer tick to every constructed unit.
		/// </summary>
		public void OnTimerEvent()
		{
			if (norsarioDevice != null)
				norsarioDevice.onTimerEvent();

			if (norsarioDongle1 != null)
				norsarioDongle1.onTimerEvent();

			if (norsarioDongle2 != null)
				norsarioDongle2.onTimerEvent();

			if (norsarioNorDongle != null)
				norsarioNorDongle.onTimerEvent();

			if (norDongleDFU != null)
				norDongleDFU.onTimerEvent();

			if (dongle1DFU != null)
				dongle1DFU.onTimerEvent();

			if (dongle2DFU != null)
				dongle2DFU.onTimerEvent();

			if (deviceDFU != null)
				deviceDFU.onTimerEvent();
		}

		/// <summary>
		/// Chooses at most one unit to flash and starts it. Every candidate block checks that
		/// updateDeviceType is still NONE, so the first match wins, in this order: mouse MCU1 in
		/// DFU mode, mouse MCU2 in DFU mode or behind, mouse MCU1 behind, the same three checks for
		/// dongle1 and then dongle2, the 1K dongle's MCU1 in DFU mode or behind, and last the DFU
		/// units for the mouse, the 1K dongle and dongle1. Outside AUTO mode only the two resets
		/// happen.
		/// </summary>
		void FirmwareUpdateProcess()
		{
			updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_NONE;
			bootloaderUpdateFinishFlag = false;

			if(updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_AUTO)
			{
				if (norsarioDevice.mcu1Info.dfumode == true)
				{
					if(updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
					{
						updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU1;
						// Each start reloads the shared buffer with the image for that PID and
						// hands the buffer to the unit by ref.
						norsarioMcu1Hex.readHexFromRc(norsarioDevice.mcu1Info.pid);
						norsarioDevice.start_mcu1DFU(ref norsarioMcu1Hex);
					}
				}

				if(norsarioDevice.mcu2Info.pid != 0)
				{
					if((norsarioDevice.mcu2Info.dfumode == true) || (norsarioDevice.mcu2Info.version != deviceMcu2HexInfo.app_version))
					{
						if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
						{
							updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU2;
							norsarioMcu2Hex.readHexFromRc(norsarioDevice.mcu2Info.pid);
							norsarioDevice.start_mcu2DFU(ref norsarioMcu2Hex);
						}
					}
				}
				// A reported version of 0 does not count as behind, and a unit flagged by a DFU
				// info event is left to its dfumode branch.
				if((norsarioDevice.mcu1Info.pid != 0) && (norsarioDevice.mcu1Info.version != 0))
				{
					if ((norsarioDevice.mcu1Info.version != deviceMcu1HexInfo.app_version) && (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE) && (!norsarioDevice.dfuInAnotherUSBFlag))
					{
						updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU1;
						norsarioMcu1Hex.readHexFromRc(norsarioDevice.mcu1Info.pid);
						norsarioDevice.start_mcu1DFU(ref norsarioMcu1Hex);
					}
				}

				if(norsarioDongle1.mcu1Info.dfumode == true)
				{
					if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
					{
						updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1;
						currentDfuPID = norsarioDongle1.mcu1Info.pid;
						norsarioMcu1Hex.readHexFromRc(norsarioDongle1.mcu1Info.pid);
						norsarioDongle1.start_mcu1DFU(ref norsarioMcu1Hex);
					}
				}

				if(norsarioDongle1.mcu2Info.pid != 0)
				{
					if ((norsarioDongle1.mcu2Info.dfumode == true) || (norsarioDongle1.mcu2Info.version != dongleMcu2HexInfo.app_version))
					{
						if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
						{
							updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU2;
							// The dongle's MCU1 PID is stored even for an MCU2 update, since
							// finishing and retrying match dongles by mcu1Info.pid.
							currentDfuPID = norsarioDongle1.mcu1Info.pid;
							norsarioMcu2Hex.readHexFromRc(norsarioDongle1.mcu2Info.pid);
							norsarioDongle1.start_mcu2DFU(ref norsarioMcu2Hex);
						}
					}
				}
				if((norsarioDongle1.mcu1Info.pid != 0) && (norsarioDongle1.mcu1Info.version != 0))
				{
					if ((norsarioDongle1.mcu1Info.version != dongleMcu1HexInfo.app_version) && (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE) && (!norsarioDongle1.dfuInAnotherUSBFlag))
					{
						updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1;
						currentDfuPID = norsarioDongle1.mcu1Info.pid;
						norsarioMcu1Hex.readHexFromRc(norsarioDongle1.mcu1Info.pid);
						norsarioDongle1.start_mcu1DFU(ref norsarioMcu1Hex);
					}
				}

				if (norsarioDongle2.mcu1Info.dfumode == true)
				{
					if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
					{
						updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1;
						currentDfuPID = norsarioDongle2.mcu1Info.pid;
						norsarioMcu1Hex.readHexFromRc(norsarioDongle2.mcu1Info.pid);
						norsarioDongle2.start_mcu1DFU(ref norsarioMcu1Hex);
					}
				}

				if (norsarioDongle2.mcu2Info.pid != 0)
				{
					if ((norsarioDongle2.mcu2Info.dfumode == true) || (norsarioDongle2.mcu2Info.version != dongleMcu2HexInfo.app_version))
					{
						if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
						{
							updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU2;
							currentDfuPID = norsarioDongle2.mcu1Info.pid;
							norsarioMcu2Hex.readHexFromRc(norsarioDongle2.mcu2Info.pid);
							norsarioDongle2.start_mcu2DFU(ref norsarioMcu2Hex);
						}
					}
				}
				if ((norsarioDongle2.mcu1Info.pid != 0) && (norsarioDongle2.mcu1Info.version != 0))
				{
					if ((norsarioDongle2.mcu1Info.version != dongle2Mcu1HexInfo.app_version) && (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE) && (!norsarioDongle2.dfuInAnotherUSBFlag))
					{
						updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1;
						currentDfuPID = norsarioDongle2.mcu1Info.pid;
						norsarioMcu1Hex.readHexFromRc(norsarioDongle2.mcu1Info.pid);
						norsarioDongle2.start_mcu1DFU(ref norsarioMcu1Hex);
					}
				}
				if (norsarioNorDongle.mcu1Info.dfumode == true)
				{
					if (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
					{
						updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1;
						currentDfuPID = norsarioNorDongle.mcu1Info.pid;
						norsarioMcu1Hex.readHexFromRc(norsarioNorDongle.mcu1Info.pid);
						norsarioNorDongle.start_mcu1DFU(ref norsarioMcu1Hex);
					}
				}
				if ((norsarioNorDongle.mcu1Info.pid != 0) && (norsarioNorDongle.mcu1Info.version != 0))
				{
					if ((norsarioNorDongle.mcu1Info.version != norDongleMcu1HexInfo.app_version) && (updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE) && (!norsarioNorDongle.dfuInAnotherUSBFlag))
					{
						updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1;
						currentDfuPID = norsarioNorDongle.mcu1Info.pid;
						norsarioMcu1Hex.readHexFromRc(norsarioNorDongle.mcu1Info.pid);
						norsarioNorDongle.start_mcu1DFU(ref norsarioMcu1Hex);
					}
				}
				if ((updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE) && deviceDFU.mcu1Info.dfumode == true)
				{
					updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU1;
					currentDfuPID = deviceDFU.mcu1Info.pid;
					norsarioMcu1Hex.readHexFromRc(deviceDFU.mcu1Info.pid);
					deviceDFU.start_mcu1DFU(ref norsarioMcu1Hex);
				}
				if((updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE) && norDongleDFU.mcu1Info.dfumode == true)
				{
					updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1;
					currentDfuPID = norDongleDFU.mcu1Info.pid;
					norsarioMcu1Hex.readHexFromRc(norDongleDFU.mcu1Info.pid);
					norDongleDFU.start_mcu1DFU(ref norsarioMcu1Hex);
				}
				if ((updateDeviceType == wanidef.update_device_t.UPDATE_DEVICE_IS_NONE) && dongle1DFU.mcu1Info.dfumode == true) 
				{
					updateDeviceType = wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1;
					currentDfuPID = dongle1DFU.mcu1Info.pid;
					norsarioMcu1Hex.readHexFromRc(dongle1DFU.mcu1Info.pid);
					dongle1DFU.start_mcu1DFU(ref norsarioMcu1Hex);
				}
				// Example: with mouse MCU1 current, mouse MCU2 behind and dongle1 MCU1 behind,
				// this pass starts mouse MCU2. Dongle1 is picked on the pass run by the DFU end
				// event that follows.
				if (updateDeviceType != wanidef.update_device_t.UPDATE_DEVICE_IS_NONE)
				{
					dfuStartFlag = true;
					print_log("");
				}
				else
				{
					// With nothing left to flash, the mode falls back to NONE, so a later update
					// needs startAutoUpdate again.
					dfuStartFlag = false;
					updateSelectType = wanidef.update_type_t.UPDATE_TYPE_IS_NONE;
					print_log("");
				}
			}
		}

		/// <summary>
		/// Retries the current unit with the image already loaded in norsarioMcu1Hex or
		/// norsarioMcu2Hex, without reading it again. With no unit selected, a fresh auto scan
		/// starts.
		/// </summary>
		public void reStartFirmwareUpdate()
		{
			switch(updateDeviceType)
			{
				// Dongles are matched by comparing currentDfuPID with mcu1Info.pid, for MCU2
				// retries as well; the mouse cases need no match.
				case wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1:
					if(norsarioDongle1 != null)
					{
						if (currentDfuPID == norsarioDongle1.mcu1Info.pid)
							norsarioDongle1.start_mcu1DFU(ref norsarioMcu1Hex);
					}

					if(norsarioDongle2 != null)
					{
						if (currentDfuPID == norsarioDongle2.mcu1Info.pid)
							norsarioDongle2.start_mcu1DFU(ref norsarioMcu1Hex);
					}

					if(norsarioNorDongle != null)
					{
						if (currentDfuPID == norsarioNorDongle.mcu1Info.pid)
							norsarioNorDongle.start_mcu1DFU(ref norsarioMcu1Hex);
					}
					break;
				case wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU2:
					if(norsarioDongle1 != null)
					{
						if (currentDfuPID == norsarioDongle1.mcu1Info.pid)
							norsarioDongle1.start_mcu2DFU(ref norsarioMcu2Hex);
					}

					if(norsarioDongle2 != null)
					{
						if (currentDfuPID == norsarioDongle2.mcu1Info.pid)
							norsarioDongle2.start_mcu2DFU(ref norsarioMcu2Hex);
					}
					break;
				case wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU1:
					norsarioDevice.start_mcu1DFU(ref norsarioMcu1Hex);
					break;
				case wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU2:
					norsarioDevice.start_mcu2DFU(ref norsarioMcu2Hex);
					break;
				// A wireless MCU2 retry does nothing; NONE and wireless MCU1 fall to the default
				// case, which calls startAutoUpdate.
				case wanidef.update_device_t.UPDATE_DEVICE_IS_WIRELESS_MCU2:
					break;
				default:
					startAutoUpdate();
					break;
			}
		}

		/// <summary>
		/// Marks the unit just flashed as current without asking it again. Its version is set to
		/// the image app_version and dfumode is cleared, so print_log and the next
		/// FirmwareUpdateProcess pass skip it; then stopALL is called on it. Dongles are found
		/// through currentDfuPID and the mouse by updateDeviceType alone; the wireless cases change
		/// nothing.
		/// </summary>
		void finishOneUpdate()
		{
			switch(this.updateDeviceType)
			{
				case wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU1:
					if(norsarioDongle1 != null)
					{
						if(this.currentDfuPID == norsarioDongle1.mcu1Info.pid)
						{
							norsarioDongle1.mcu1Info.version = dongleMcu1HexInfo.app_version;
							norsarioDongle1.mcu1Info.dfumode = false;

							norsarioDongle1.stopALL();
						}
					}

					if(norsarioDongle2 != null)
					{
						if (this.currentDfuPID == norsarioDongle2.mcu1Info.pid)
						{
							norsarioDongle2.mcu1Info.version = dongle2Mcu1HexInfo.app_version;
							norsarioDongle2.mcu1Info.dfumode = false;

							norsarioDongle2.stopALL();
						}
					}

					if(norsarioNorDongle != null)
					{
						if (this.currentDfuPID == norsarioNorDongle.mcu1Info.pid)
						{
							norsarioNorDongle.mcu1Info.version = norDongleMcu1HexInfo.app_version;
							norsarioNorDongle.mcu1Info.dfumode = false;

							norsarioNorDongle.stopALL();
						}
					}
					break;
				case wanidef.update_device_t.UPDATE_DEVICE_IS_DONGLE_MCU2:
					if(norsarioDongle1 != null)
					{
						if (this.currentDfuPID == norsarioDongle1.mcu1Info.pid)
						{
							norsarioDongle1.mcu2Info.version = dongleMcu2HexInfo.app_version;
							norsarioDongle1.mcu2Info.dfumode = false;

							norsarioDongle1.stopALL();
						}
					}
					if(norsarioDongle2 != null)
					{
						if (this.currentDfuPID == norsarioDongle2.mcu1Info.pid)
						{
							norsarioDongle2.mcu2Info.version = dongleMcu2HexInfo.app_version;
							norsarioDongle2.mcu2Info.dfumode = false;

							norsarioDongle2.stopALL();
						}
					}

					break;
				case wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU1:
					norsarioDevice.mcu1Info.version = deviceMcu1HexInfo.app_version;
					norsarioDevice.mcu1Info.dfumode = false;

					norsarioDevice.stopALL();
					break;
				case wanidef.update_device_t.UPDATE_DEVICE_IS_DEVICE_MCU2:
					norsarioDevice.mcu2Info.version = deviceMcu2HexInfo.app_version;
					norsarioDevice.mcu2Info.dfumode = false;

					norsarioDevice.stopALL();
					break;
				case wanidef.update_device_t.UPDATE_DEVICE_IS_WIRELESS_MCU1:
					break;
				case wanidef.update_device_t.UPDATE_DEVICE_IS_WIRELESS_MCU2:
					break;
				default:
					break;
			}
		}
		/// <summary>
		/// In AUTO mode value is the bar position as given. Otherwise value is not used, and
		/// barStep is barIndex*100 divided by barMaxNumber/59 in whole numbers. For example,
		/// barIndex 30 with barMaxNumber 5900 gives 5900/59 = 100 and 3000/100 = 30. A barMaxNumber
		/// below 59 makes the divisor 0, and the division throws.
		/// </summary>
		void setBarPos(int value)
		{
			if(updateSelectType == wanidef.update_type_t.UPDATE_TYPE_IS_AUTO)
				barStep = value;
			else
			{
				barStep = (int)((barIndex * 100) / (barMaxNumber / 59u));
			}
			barUpdateFlag = true;
		}
		/// <summary>
		/// Public entry for an update: switching to AUTO lets FirmwareUpdateProcess act, and it
		/// then picks and starts the first unit.
		/// </summary>
		public void startAutoUpdate()
		{
			updateSelectType = wanidef.update_type_t.UPDATE_TYPE_IS_AUTO;
			FirmwareUpdateProcess();
		}

		/// <summary>
		/// Shared handler for all units. It only stores the event, so a later call before
		/// eventsCodeProcess replaces it; usbProcess handles it right after the unit that raised
		/// it.
		/// </summary>
		void OnEventsCallBack(int code, int type, string msg)
		{
			eventsCode = code;
			eventsType = type;
			eventsMessage = msg;
		}
	}
}
