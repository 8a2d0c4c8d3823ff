/*
 * Drives a siren wired to one relay of a device connection. Play starts the siren either
 * immediately or after a delay timer. Playing immediately either calls UnlockDoor with the active
 * time, or switches the relay on and starts a timeout timer. StopPlaying starts a stop timer that
 * switches the relay off and cancels the timeout on success; the timeout switches off on its own
 * and falls back to StopPlaying on failure. Static helpers read integer app settings, falling back
 * to fixed defaults.
 */
using System;
using DeviceConnections;
using System.Timers;

namespace AccessTrackControlManager
{
    public class SirenePlayer
    {
        int _sireneRelay;
        DeviceConnection _dev;
        int _activeTime;
        string _idDevice;
        log4net.ILog _log;
        /// <summary>
        /// Interval from timeStopPlaying, 3500 ms by default. Started only by StopPlaying.
        /// </summary>
        Timer _timeStopPlaying;
        /// <summary>
        /// Interval from timeOutPlaying, 30000 ms by default. Started by Play when the relay is
        /// switched directly.
        /// </summary>
        Timer _timeOutPlaying;
        /// <summary>
        /// Interval from delayedPlaySireneTime, 2500 ms by default. Started by Play(true).
        /// </summary>
        Timer _delayedPlay;

        /// <summary>
        /// Creates no timers and sets no device, so Play(true) and StopPlaying need an instance
        /// built by the other constructor.
        /// </summary>
        public SirenePlayer()
        {
 
        }
        
        public SirenePlayer(int sireneRelay, DeviceConnection dev, int activeTime, string idDevice, log4net.ILog log)
        {
            _sireneRelay = sireneRelay;
            _dev = dev;
            _activeTime = activeTime;
            _idDevice = idDevice;
            _log = log;

            // GetDelayedPlaySirene logs through _log when the setting is invalid, so _log must be
            // assigned before the timers are created.
            _timeStopPlaying = new Timer(GetTimeStopPlaying());
            _timeStopPlaying.Elapsed += new ElapsedEventHandler(_timeStopPlaying_Elapsed);

            _timeOutPlaying = new Timer(GetTimeOutPlaying());
            _timeOutPlaying.Elapsed += new ElapsedEventHandler(_timeOutPlaying_Elapsed);

            _delayedPlay = new Timer(GetDelayedPlaySirene());
            _delayedPlay.Elapsed += new ElapsedEventHandler(_delayedPlay_Elapsed);
        }

        private int GetDelayedPlaySirene()
        {
            int res = 2500;
            try
            {
                string sttTime = System.Configuration.ConfigurationManager.AppSettings["delayedPlaySireneTime"];
                if (sttTime != null) res = Convert.ToInt32(sttTime);
            }
            catch (Exception ex)
            {
                _log.Error("Error getting delayedPlaySireneTime!!",ex);
                res = 2500;
            }

            return res;
        }
        
        /// <summary>
        /// Each Elapsed handler stops its own timer first, because a System.Timers.Timer repeats by
        /// default. This one then plays without delay.
        /// </summary>
        private void _delayedPlay_Elapsed(object sender, ElapsedEventArgs e)
        {
            _delayedPlay.Stop();
            Play(false);
        }

        private void _timeOutPlaying_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                _timeOutPlaying.Stop();
                if (_dev == null)
                {
                    _log.Warn("DeviceConnection is null on _timeOutPlaying_Elapsed!!");
                    return;
                }
                _log.Info("TIME OUT ON PLAYING SIRENE!!");
                bool res = _dev.SwitchRelay(_idDevice, _sireneRelay, false);

                //Se não conseguiu forçar o stop do relé , forço o _timeStopPlaying_Elapsed
                if (!res)
                    StopPlaying();

            }
            catch (Exception ex)
            {
                _log.Warn("DeviceConnection is null on _timeOutPlaying_Elapsed!!",ex);
              
            }
        }
        private void _timeStopPlaying_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                _timeStopPlaying.Stop();
                if (_dev == null)
                {
                    _log.Warn("DeviceConnection is null on _timeOutPlaying_Elapsed!!");
                    return;
                }
                _log.Info("Time stop playing elapsed on play sirene!!");
                bool res = _dev.SwitchRelay(_idDevice, _sireneRelay, false);
                // A successful switch-off cancels the pending timeout. After a failure, a running
                // timeout still fires later.
                if (res) _timeOutPlaying.Stop();
               
            }
            catch(Exception ex)
            {
                _log.Warn("DeviceConnection is null on _timeOutPlaying_Elapsed!!",ex);
            }
        }
        
        public void Play(bool delayedPlay)
        {
            if (delayedPlay)
            {
                _delayedPlay.Start();
            }
            else
            {
 
                try
                {
                    if (_dev == null)
                    {
                        _log.Warn("DeviceConnection is null on Sirene Player!!");
                        return;
                    }

                    bool res = false;

                    // Reads the setting useActivateRelaySirene, which is true when the key is
                    // missing or its value cannot be read.
                    if (UseActivateRelay())
                    {
                        // The active time is passed to the device, and no timer is started on this
                        // path.
                        res = _dev.UnlockDoor(_idDevice, _activeTime, _sireneRelay, false);
                    }
                    else
                    {
                        _dev.SwitchRelay(_idDevice, _sireneRelay, true);
                        // Ensures the relay is switched off after the timeout interval even if
                        // StopPlaying is never called.
                        _timeOutPlaying.Start();
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn("DeviceConnection is null on Sirene Player!!", ex);

                }
            }
        }

        private bool UseActivateRelay()
        {
            try
            {
                // A value that is not a boolean, such as "yes", makes Convert.ToBoolean throw, and
                // the method then returns true.
                return Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["useActivateRelaySirene"] ?? "true");
            }
            catch (Exception ex)
            {
                _log.Error("Error getting use Activate Relay",ex);
                return true;
            }
        }
        
        public void StopPlaying()
        {
            _timeStopPlaying.Start();            
        }
        #region Static functions

        /// <summary>
        /// Each static getter reads an integer app setting. It uses the default when the key is
        /// missing (through ??) or when the value is not a valid integer, for example "abc" gives 4
        /// here.
        /// </summary>
        public static int GetSireneRelay()
        {
            int res = 4;
            try
            {
                res = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["sireneRelay"] ?? res.ToString());
            }
            catch
            {
                res = 4;
            }

            return res;
        }
        
        public static int GetSireneActiveTime()
        {
            int res = 30;
            try
            {
                res = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["sireneActiveTime"] ?? res.ToString());
            }
            catch
            {
                res = 30;
            }

            return res;
        
        }

        public static int GetCloseCancelaCloseRelay()
        {
            int res = 3;
            try
            {
                res = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["cancelaCloseRelay"] ?? res.ToString());
            }
            catch
            {
                res = 3;
            }

            return res;
        }

        public static int GetCloseCancelaCloseTime()
        {
            int res = 10;
            try
            {
                res = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["cancelaCloseTime"] ?? res.ToString());
            }
            catch
            {
                res = 10;
            }

            return res;
        }

        /// <summary>
        /// Reads the key waitOpenTime, with a default of 1500.
        /// </summary>
        public static int GetWaitFireSirene()
        {
            int res = 1500;
            try
            {
                res = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["waitOpenTime"] ?? res.ToString());
            }
            catch
            {
                res = 1500;
            }

            return res;
 
        }

        /// <summary>
        /// Gives the stop timer's interval in milliseconds, falling back to 3500 when the key is
        /// missing or unreadable.
        /// </summary>
        private static int GetTimeStopPlaying()
        {
            try
            {
                return Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["timeStopPlaying"] ?? "3500");
            }
            catch
            {
                return 3500;
            
            }
        }

        /// <summary>
        /// Gives the timeout timer's interval in milliseconds, falling back to 30000 in the same
        /// cases.
        /// </summary>
        private static int GetTimeOutPlaying()
        {
            try
            {
                return Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["timeOutPlaying"] ?? "30000");
            }
            catch
            {
                return 30000;

            }
        }

        #endregion


       
    }
}
