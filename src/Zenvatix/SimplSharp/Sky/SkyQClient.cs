using System;
using Crestron.SimplSharp;
using elvaLor;

namespace Zenvatix.SimplSharp.Sky
{
    /// <summary>
    /// Connects a Sky Q box to SIMPL. A timed poll of the box's HTTP API on port 9006 tracks
    /// whether the box is present and in standby. Key presses go through a KeyRepeater over
    /// SkyConnection.
    /// </summary>
    public class SkyQClient
    {
        /// <summary>
        /// Delegate to support value update. Supports the Sig Types - Analog.
        /// </summary>
        /// <param name="intVal">The value to update.</param>
        public delegate void IntegerDelegate(ushort intVal);

        /// <summary>
        /// Delegate to handle user requests for State information. Supports the String, Analog Sig Types.
        /// </summary>
        /// <param name="skyQFound">A value indicating if there is a Sky Q box available.</param>
        /// <param name="skyQModelNum">String containing the Sky Q box model number.</param>
        /// <param name="skyQSerialNum">String containing the Sky Q box serial number.</param>
        public delegate void SkyStateInformationDelegate(ushort skyQFound, SimplSharpString skyQModelNum, SimplSharpString skyQSerialNum);

        #region Delegates

        /// <summary>
        /// Event Handler - Sky Q State Information <see cref="SkyStateInformationDelegate"/>
        /// </summary>
        public SkyStateInformationDelegate HandleSkyStateInformation { get; set; }

        /// <summary>
        /// Event Handler - Sky Q Power State Changed <see cref="IntegerDelegate"/>
        /// </summary>
        /// <remarks>Raised to signal and update to the Boolean Sig <see cref="SkyQClient.TriggerPowerStateChangedEvent"/></remarks>
        public IntegerDelegate PowerStateChanged { get; set; }        

        /// <summary>
        /// Event Handler - Licence State Changed <see cref="IntegerDelegate"/>
        /// </summary>
        /// <remarks>Raised to signal and update to the Internal State Boolean <see cref="SkyQClient.TriggerLicenceStateChangedEvent"/></remarks>
        public IntegerDelegate LicenceStateChanged { get; set; }

        /// <summary>
        /// Event Handler - Trial State Changed <see cref="IntegerDelegate"/>
        /// </summary>
        /// <remarks>Raised to signal and update to the Internal State Boolean <see cref="SkyQClient.TriggerTrialStateChangedEvent"/></remarks>
        public IntegerDelegate TrialStateChanged { get; set; }
        #endregion
        #region Internal Variables
        private readonly CCriticalSection _cCriticalSecSkySend = new CCriticalSection();
        private readonly CCriticalSection _cCriticalSecPollSky = new CCriticalSection();
        /// <summary>
        /// True means "found" still has to be reported on the next response. It starts true so the
        /// first successful poll reports the box.
        /// </summary>
        private bool _initialisedBoxName = true;
        private SkyConnection _skyConnection;
        private KeyRepeater _keyRepeater;
        private string _simplDeviceIp;
        private bool _simplDevicePower;
        private CTimer _timerPollSky;
        /// <summary>
        /// Really tracks whether the last poll got a response. Polls are rescheduled only while it
        /// is true, and commands are refused while it is false.
        /// </summary>
        private bool _timerStarted;

        private bool _licensingStarted;          // true once the licence check has been started
        private bool _trialMode;                 // true for Trial is in effect, false for Trial has expired
        private bool _licensed;
        private CTimer _trialTimer;


        #endregion

        
        public SkyQClient()
        {
            _licensingStarted = false;
            _trialMode = true;
            _licensed = false;
        }

        private bool LicensingStarted
        {
            get { return _licensingStarted; }
            set { _licensingStarted = value; }
        }

        /// <summary>
        /// Simpl Method
        /// </summary>
        public ushort IsCommunicationOk()
        { 
            // Initialise must run first. Until then _skyConnection is null.
            return _skyConnection.Connected ? (ushort)1 : (ushort)0;
        }

        public ushort PowerIsOn => _simplDevicePower? (ushort)1 : (ushort)0;

        private bool TrialMode
        {
            get { return _trialMode; }
            set { _trialMode = value; }
        }


        // Public Methods

        public void Initialise(SimplSharpString ipAddress, SimplSharpString licence, ushort holdTime, ushort repeatPeriod)
        {
            // Connection, repeater and licence are set up only on the first call. Later calls only
            // re-raise the state events, so a changed IP address, hold time or repeat period is
            // not applied.
            if (!LicensingStarted)
            {
                _simplDeviceIp = ipAddress.ToString();
                _skyConnection = new SkyConnection();
                // 49160 is only a starting port. PollSky picks one from the model number before it
                // reconnects.
                _skyConnection.Start(_simplDeviceIp, 49160);
                _keyRepeater = new KeyRepeater(_skyConnection, holdTime, repeatPeriod);

                // A failed check starts a one-hour trial, and PopTrialTimer then clears TrialMode
                // so commands stop. A valid licence creates no timer, so TrialMode stays true and
                // commands are never blocked.
                if (
                    !LicenceVerifier.VerifyLicence("Sky", "LICENCE_SALT_PLACEHOLDER", licence.ToString(), true))
                {
                    //Create a timer for the Trial
                    _trialTimer = new CTimer(PopTrialTimer, 3600000);   // 3600000 = an hour
                }
                else
                {
                    LicenceVerified = true;
                }
                LicensingStarted = true;
            }
            // Set before the first poll so commands in the first 2 s are attempted. A poll with no
            // response clears it.
            _timerStarted = true;

            //start the timer
            if (_timerPollSky == null)
            {
                // First poll after 2 s, with a 10 s period.
                _timerPollSky = new CTimer(PollSky, null, 2000, 10000);
            }

            // Raised on every call so SIMPL gets the current licence and trial state even when
            // licensing already ran.
            TriggerLicenceStateChangedEvent();
            TriggerTrialStateChangedEvent();
        }

        private bool LicenceVerified
        {
            get { return _licensed; }
            set { _licensed = value; }
        }

        private CTimer TrialTimer
        {
            get { return _trialTimer; }
            set
            {
                _trialTimer = value;
            }
        }

        /// <summary>
        /// Runs once, an hour after a failed licence check.
        /// </summary>
        private void PopTrialTimer(object obj)
        {
            const string warnString = "Zenvatix.Simpl.SkyQ: Trial mode has expired.";
            ErrorLog.Warn(warnString);

            //set the flag
            TrialMode = false;

            //Dispose of the timer
            TrialTimer.Dispose();
            TrialTimer = null;
            TriggerTrialStateChangedEvent();
        }

        /// <summary>
        /// cmd is cast straight to SkyRemoteKey. The command is ignored until Initialise has
        /// created the repeater.
        /// </summary>
        public void SendCmd(ushort cmd)
        {
            if (_keyRepeater != null)
            {
                SendSkyQCommand((SkyRemoteKey)cmd);
            }
        }

        //Private methods
        private void SendSkyQCommand(SkyRemoteKey skyCmd)
        {
            if (TrialMode)
            {
                IsCommunicationOk();
                //if the state is down, don't do anything
                if (!_timerStarted)
                {
                    // A manual poll gives one chance to reconnect before the command is dropped.
                    // It waits on the poll lock if a timed poll is running.
                    PollSky(this);  // To check if we are connected to the SkyServer and the box
                    if (!_timerStarted)
                    {
                        var warnString = "Zenvatix.Simpl.SkyQ Client: Unable to send command, not connected to server!";
                        ErrorLog.Warn(warnString);
                        return;
                    }
                }
                var sent = false;
                try
                {
                    // Sends from different SIMPL threads are serialised through the one repeater.
                    _cCriticalSecSkySend.Enter();
                    _keyRepeater.SendCommand(skyCmd);
                    sent = true;
                }
                catch (Exception ex)
                {
                    ErrorLog.Error("Zenvatix.Simpl.SkyQ Client: Unable to send command: {0}", ex.Message);
                }
                finally
                {
                    _cCriticalSecSkySend.Leave();
                }
                //only update power state internally if a power toggle was sent
                if (sent && skyCmd == SkyRemoteKey.Power)
                {
                    _cCriticalSecPollSky.Enter();   // the poll timer sets the same flag
                    _simplDevicePower = !_simplDevicePower;
                    _cCriticalSecPollSky.Leave();
                    //Trigger state changed event
                    TriggerPowerStateChangedEvent();
                }
            }
            else
                ErrorLog.Warn("Zenvatix.Simpl.SkyQ: Trial mode has expired.");
        }

        private void FireDeviceInformation(ushort deviceFound, SimplSharpString skyQmodelNum, SimplSharpString skyQserialNum)
        {
            if (HandleSkyStateInformation != null)
                HandleSkyStateInformation(deviceFound, skyQmodelNum, skyQserialNum);
        }

        /// <summary>
        /// Parses the digits between the first character and the first dot, e.g. "Q50.1" gives 50.
        /// Returns -1 with no response or no dot. An empty or non-numeric part, a value over 32767,
        /// or a null model number throws. GetPortNumberFromResponse catches this.
        /// </summary>
        private short GetModelDigits(SkyApiResponse apiResponse)
        {
            if (apiResponse != null)
            {
                //get the model number from the response
                string modelNumber = apiResponse.modelNumber;
                int dotIndex = modelNumber.IndexOf(".");
                if (dotIndex > 0)
                {
                    //get the digits between the first character and the dot
                    return Convert.ToInt16(modelNumber.Substring(1, dotIndex-1));
                }
            }
            return -1;
        }

        /// <summary>
        /// Digits 1 to 59 select 5900, and 60 or more select 49160. Zero, -1 or a parse failure
        /// keeps 49160. E.g. "Q50.1" gives 5900 and "Q61.2" gives 49160.
        /// </summary>
        private int GetPortNumberFromResponse(SkyApiResponse apiResponse)
        {
            //Try to get the digits from the model number to pick the port. Otherwise use the default
            int port = 49160;
            try
            {
                var mostSignificantDigits = GetModelDigits(apiResponse);
                if (mostSignificantDigits > 0)
                {
                    if (mostSignificantDigits < 60)
                    {
                         port = 5900;
                    }
                    else
                        port = 49160;
                }


            }
            catch (Exception ex)
            {
                ErrorLog.Error("Zenvatix.Simpl.SkyQ Client: Error getting port number: {0} ", ex.Message);
            }
            return port;
        }
        /// <summary>
        /// No response means the box is gone: drop the connection, report "not found" once, force
        /// power off and stop rescheduling. A response reports "found" once and syncs power from
        /// activeStandby. If the connection is down, it also reconnects on the port the model
        /// number gives.
        /// </summary>
        private void PollSky(object cTimerObj)
        {
            //Only 1 thread can enter at a time, in case polling interval is too low for the rate the http requests can come back
            //Not expected to be used really, but better than leaving it unsynchronised, just in case.
            try
            {
                _cCriticalSecPollSky.Enter();
                var client = new SkyHttpClient(_simplDeviceIp, 9006);
                var response = client.Get("as/system/information");
                if (response == null)
                {
                    if (_skyConnection.Connected)
                    {
                        _skyConnection.Connect(false);
                        _skyConnection.Disconnect();

                        const string disconnected = "Zenvatix.Simpl.SkyQ Client: Disconnected from server.";
                        ErrorLog.Warn(disconnected);
                    }
                    // "Not found" is reported only after a "found", and only once per loss.
                    // Setting the flag back makes the next response report "found" again.
                    if (!_initialisedBoxName)
                    {
                        FireDeviceInformation(0, "_", "_");  // Not found
                                                             // We have no state information anymore. This is in effect if the SkyQ Server is off.
                        _initialisedBoxName = true;
                    }
                    if (_simplDevicePower)
                    {
                        _simplDevicePower = false;
                        TriggerPowerStateChangedEvent();
                     }
                    if (_timerStarted)
                    {
                        _timerStarted = false;
                    }
                    // The finally block still releases the lock. The reschedule below is skipped
                    // because _timerStarted is now false.
                    return;
                }
                else 
                { 
                    if (!_timerStarted)
                     _timerStarted = true;
                }

                if (_initialisedBoxName)
                {
                    FireDeviceInformation(1, response.modelNumber, response.serialNumber);  // Found
                    _initialisedBoxName = false;
                }

                // Power equal to activeStandby means the two disagree, since power is the inverse
                // of standby. So the event fires only on a real change.
                if (_simplDevicePower == response.activeStandby)
                {
                    _simplDevicePower = !response.activeStandby;
                    TriggerPowerStateChangedEvent();
                }

                if (!_skyConnection.Connected)
                {
                    // The port is set before Start so the reconnect uses the port the model number
                    // gives.
                    SetPort(GetPortNumberFromResponse(response));
                    if (_skyConnection.Start())
                    {
                        _skyConnection.Connect(true);
                        // After a reconnect, device information and power are re-raised
                        // unconditionally, so SIMPL refreshes even when nothing changed.
                        FireDeviceInformation(1, response.modelNumber, response.serialNumber);  // Found
                        _simplDevicePower = !response.activeStandby;
                        TriggerPowerStateChangedEvent();
                    }
                }
            }
            catch (Exception ex)
            {
                const string warnString = "Zenvatix.Simpl.SkyQ Client: Error polling HttpClient: {0}";
                ErrorLog.Warn(warnString, ex.Message);
            }
            finally
            {
                _cCriticalSecPollSky.Leave();
            }
            // This runs outside the lock. Only a run that got a response pushes the next poll out
            // by 10 s.
            if (_timerStarted)
            {
                _timerPollSky.Reset(10000);
            }
        }

        public void TriggerPowerStateChangedEvent()
        {
            var handler = PowerStateChanged;
            if (handler != null) 
                handler(PowerIsOn);
        }

        public void TriggerLicenceStateChangedEvent()
        {
            var handler = LicenceStateChanged;
            if (handler != null) 
                handler(LicenceVerified ? (ushort) 1 : (ushort) 0);
        }

        public void TriggerTrialStateChangedEvent()
        {
            var handler = TrialStateChanged;
            if (handler != null)
                handler((ushort)(TrialTimer == null ? 0 : 1));
        }

        private void SetPort(int port)
        {
            if (_skyConnection.Port != port)
                _skyConnection.Port = port;

        }
    }
}
