using System;
using System.Collections.Generic;
using System.Linq;

namespace PRG007_V3
{
    // Event Arguments handler between Test and GUI Modules
    public class EERowsToStore : EventArgs
    {
        List<GuiManager.EEpromRowDescriptor> _eeRowsToStore;
            
        /// <summary>
        /// The list is stored by reference, not copied, so changes made by the sender after raising
        /// the event are seen by every handler.
        /// </summary>
        public EERowsToStore(List<GuiManager.EEpromRowDescriptor> eeDescriptor)
        {
            this._eeRowsToStore = eeDescriptor;
        }

        public List<GuiManager.EEpromRowDescriptor> EeRows
        {
            get { return this._eeRowsToStore; }
        }
    }

    // Event Arguments handler between Parameters page and GUI Module
    public class ParametersToStore : EventArgs
    {
       List<GuiManager.ParameterRowDescriptor> _ModifiedParameters;
       
       /// <summary>
       /// Like the other wrappers here, the caller's list is kept as is; a null argument gives
       /// handlers a null ModifiedParameters.
       /// </summary>
       public ParametersToStore(List<GuiManager.ParameterRowDescriptor> modParameters)
        {
            this._ModifiedParameters = modParameters;
        }

       public List<GuiManager.ParameterRowDescriptor> ModifiedParameters
       {
           get { return this._ModifiedParameters; }
       }
    }

    // Event Arguments handler for data file stream load
    public class FileStream : EventArgs
    {
        String _fileReader;

        /// <summary>
        /// The value is a string naming the data file, not an open stream; nothing is opened or
        /// checked here.
        /// </summary>
        public FileStream(String fileStream)
        {
            this._fileReader = fileStream;
        }

        public String DataFile
        {
            get { return this._fileReader; }
        }
    }

    // This event arguments manager allow us to handle device found/disconnected events
    public class ChoosedDevice : EventArgs
    {
        // The path of the connected/disconnected device
        string _DeviceName;

        public ChoosedDevice(string name)
        {
            this._DeviceName = name;
        }

        public string DeviceName
        {
            get { return this._DeviceName; }
        }
    }

    // This event arguments manager allow us to handle a single device message to send
    public class MessageToSend : EventArgs
    {
        private byte[] _MsgToSend;
        /// <summary>
        /// False unless the sender passes true, so handlers can branch on IsF1 without extra
        /// checks.
        /// </summary>
        private bool _IsF1 = false;

        public MessageToSend(byte[] msg, bool isF1)
        {
            // The byte array is shared with the sender; filling it again before handlers run
            // changes what they send.
            this._MsgToSend = msg;
            this._IsF1 = isF1;
        }

        public byte[] Message
        {
            get { return this._MsgToSend; }
        }

        public bool IsF1
        {
            get { return this._IsF1; }
        }
    }

    // This event arguments manager allow us to handle the selected cells from
    // EEprom Grid from GUI data
    public class EESelectedCells : EventArgs
    {
        private List<GuiManager.EEpromSelectedCells> _SelectedCells;

        public EESelectedCells(List<GuiManager.EEpromSelectedCells> selectedCells)
        {
            this._SelectedCells = selectedCells;
        }

        /// <summary>
        /// The property is named Message, but it returns the selected-cell list passed in.
        /// </summary>
        public List<GuiManager.EEpromSelectedCells> Message
        {
            get { return this._SelectedCells; }
        }
    }

    // This event arguments manager carries name, path and version of a manual update
    public class ManualUpdateData : EventArgs
    {
        private string _Name;
        private string _Path;
        private string _Version;

        public ManualUpdateData(string name, string path, string version)
        {
            this._Name = name;
            this._Path = path;
            this._Version = version;
        }

        public string Name
        {
            get { return this._Name; }
        }

        public string Path
        {
            get { return this._Path; }
        }

        public string Version
        {
            get { return this._Version; }
        }
    }
}
