using System;
using System.Collections;
using System.Collections.Generic;
using System.Timers;
using AccessLogic;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Configuration;
using System.Runtime.CompilerServices;

namespace AccessTrackControlManager
{
    /// <summary>
    /// Holds recently read tags and, once each tag's stand-by time has passed, removes it from the
    /// device connection's shared list.
    /// </summary>
    public class ReadedTagsManager
    {
        #region Members

        //Lista com os id's de tags lidas, dispostos para retirar da memoria do dispositivo: 
        ///key      : Id da Tag disposta para remover da lista
        ///Value    : Data em que pode ser removido
        private Hashtable _tagsToRemove;

        DeviceConnections.DeviceConnection _device;

        Timer _releaseTimer;

        bool _isRunning;

        public bool IsRunning
        {
            get { return _isRunning; }
        }

        AccessTrack _acTrack;
        #endregion

        #region Constructors

        public ReadedTagsManager(DeviceConnections.DeviceConnection deviceConRef, AccessTrack acTrackRef)
        {
            _releaseTimer = new Timer();
            _releaseTimer.Enabled = false;
            // Checks every 100 ms, but only between StartManager and StopManager.
            _releaseTimer.Interval = 100;
            _releaseTimer.Elapsed += new ElapsedEventHandler(_releaseTimer_Elapsed);

            _acTrack = acTrackRef;

            _device = deviceConRef;

            _tagsToRemove = new Hashtable();
        }
        public void StartManager()
        {
            _releaseTimer.Enabled = true;
            _isRunning = true;
        }
        public void StopManager()
        {
            _releaseTimer.Enabled = false;
            _isRunning = false;
        }
        #endregion

        #region Methods

        //The reader thread adds tags while the timer removes them: one at a time
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddTagToRemove(string IdTag)
        {
            // Stand-by time in seconds. It stays 90 when the setting is missing or is not an
            // integer.
            int tagReadingStandBy = 90;

            try
            {
                tagReadingStandBy = Convert.ToInt32(ConfigurationManager.AppSettings["tagReadingStandBy"] ?? tagReadingStandBy.ToString());
            }
            catch
            {
            }

            if (_tagsToRemove == null)
                _tagsToRemove = new Hashtable();

            if (!_tagsToRemove.ContainsKey(IdTag))
            {
                _tagsToRemove.Add(IdTag, DateTime.Now.AddSeconds(tagReadingStandBy));
                _acTrack.AccessLogger.Debug("AddTagToRemove : Received idTag : " + IdTag);
            }
            else
            {
                // Reading the same tag again pushes its removal back by a full stand-by period
                // from now.
                _tagsToRemove[IdTag] = DateTime.Now.AddSeconds(tagReadingStandBy);
                _acTrack.AccessLogger.Debug("AddTagToRemove : updated idTag : " + IdTag);
            }
        }

        #endregion

        /// <summary>
        /// Synchronized with AddTagToRemove, so the Hashtable is never changed while it is being
        /// enumerated. This also applies to timer ticks that overlap.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        void _releaseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            //If no tags, exit , nothing to do!
            if (_tagsToRemove.Count == 0)
                return;

            //Iterate tag's list to search for those that are due to remove.
            ArrayList tagsToRemove = new ArrayList();
            // Due keys are collected first and removed after the loop, because removing from a
            // Hashtable during foreach throws.
            foreach (string k in _tagsToRemove.Keys)
            {
                DateTime releaseDate = Convert.ToDateTime(_tagsToRemove[k]);
                if (DateTime.Now >= releaseDate)
                {
                    _acTrack.AccessLogger.Debug("_tagsToRemove count : " + _tagsToRemove.Count);
                    //if time is gone due to remove, add to the arraylist in order to erase it in the Shared hashtable.
                    tagsToRemove.Add(k);
                    _acTrack.AccessLogger.Debug("added key : " + k + " to remove from _tagsToRemove");
                }
            }

            //Iterate to get the list of tags to remove from Shared Resource list and from this list too.
            for (int i = 0; i < tagsToRemove.Count; i++)
            {
                _acTrack.AccessLogger.Debug("list of remotion count  : " + tagsToRemove.Count);
                _acTrack.AccessLogger.Debug("Entry on for iteration i : " + i);
                string key = tagsToRemove[i].ToString();

                _acTrack.AccessLogger.Debug("key to remove key : " + key);
                if (_tagsToRemove.ContainsKey(key))
                    _tagsToRemove.Remove(key);
                _acTrack.AccessLogger.Debug("key removed from  _tagsToRemove - count : " + _tagsToRemove.Count);

                //Remove from the shared list.
                _device.RemoveIDFromHashTable(key);

                _acTrack.AccessLogger.Debug("key removed from  deviceCon");
            }

            tagsToRemove.Clear();
        }
        private object Clone(bool doDeepCopy)
        {
            if (doDeepCopy)
            {
                // serialize object and deserialize it to a new object
                // top level object must be serializable
                BinaryFormatter bFormatter = new BinaryFormatter();

                // serialize to a byte array and deserialize to new object
                MemoryStream ms = new MemoryStream();
                bFormatter.Serialize(ms, this);
                ms.Flush();
                ms.Position = 0;

                return bFormatter.Deserialize(ms);
            }
            else return this.MemberwiseClone();
        }
    }
}
