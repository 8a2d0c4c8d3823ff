/*
 * Holds small shared types for the manager: a read-only bundle of a device id, a common device id
 * and a table of digital inputs, a set of Portuguese error texts for the tray, and a static helper
 * that appends lines to a log file. The path for that log file is set from outside the class
 * through LogFile.PathWriteLog.
 */
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Timers;
using AccessLogic;
using log4net;
using System.Runtime.Serialization.Formatters.Binary;

namespace AccessTrackControlManager
{
    /// <summary>
    /// Class managing digital inputs
    /// </summary>
    public class DigitalInputsManager
    {
        #region Members
        
        private string _idDevice;
        
        private string _commonIdDevice;

        private Hashtable _digitalInputs;

        public string IdDevice
        {
            get { return _idDevice; }
        }

        public string CommonIdDevice
        {
            get { return _commonIdDevice; }
        }

         public Hashtable DigitalInputs
        {
            get { return _digitalInputs; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Keeps the given table reference, so DigitalInputs returns the same Hashtable the caller
        /// passed in.
        /// </summary>
        public DigitalInputsManager(string idDevice, string commonIdDevice, Hashtable digitalInputs)
        {
            _idDevice = idDevice;
            _commonIdDevice = commonIdDevice;
            _digitalInputs = digitalInputs;
        }

        #endregion
    }

    #region Errors
    
    /// <summary>
    /// Mensagens de erro mostradas na bandeja
    /// </summary>
    class ErrorsTray
    {
        #region ForceControl

        /// <summary>
        /// Erro de controlo de um terminal
        /// </summary>
        public const string Error_GetControl = "Não é possível controlar o terminal!";

        /// <summary>
        /// Erro na libertação de um terminal
        /// </summary>
        public const string Error_FreeDevice = "Erro ao libertar terminal";

        #endregion
    }

    #endregion

    public class LogFile
    {
        #region Members

        /// <summary>
        /// AddToFile writes nothing until this is set: a null or empty value makes every call
        /// return silently.
        /// </summary>
        public static string PathWriteLog;

        #endregion

        #region Methods

        public static void AddToFile(string contents)
        {
            if ((PathWriteLog != "") && (PathWriteLog != null))
            {
                // Each call opens and closes the file. OpenOrCreate creates the file if it is
                // absent and keeps any existing content.
                using (FileStream fs = new FileStream(PathWriteLog, FileMode.OpenOrCreate, FileAccess.Write))
                using (StreamWriter streamWriter = new StreamWriter(fs))
                {
                    // The stream starts at position 0, so without this seek new text would
                    // overwrite the start of an existing file rather than being appended.
                    streamWriter.BaseStream.Seek(0, SeekOrigin.End);

                    // Write to the file using StreamWriter class 
                    streamWriter.WriteLine(contents);
                    streamWriter.Flush();
                }
            }
        }

        #endregion
    }
}
