// Stand-in for the maker's server client library: the data classes of the current web service,
// in the form of generated web-service classes, with the members that the download client uses.
using System;
using System.ComponentModel;

namespace DentalShareCommunication.DentalShareWSv2
{
    [Serializable]
    public partial class uploadInfo
    {
        private string idField;
        private string[] mirrorsField;
        private DateTime uploadCreationDateField;
        private DateTime serverDateField;

        public string id { get { return idField; } set { idField = value; } }
        public string[] mirrors { get { return mirrorsField; } set { mirrorsField = value; } }
        public DateTime uploadCreationDate { get { return uploadCreationDateField; } set { uploadCreationDateField = value; } }
        public DateTime serverDate { get { return serverDateField; } set { serverDateField = value; } }
    }

    [Serializable]
    public partial class uploadDetails : INotifyPropertyChanged
    {
        private string idField;
        private string[] contentMirrorsField;
        private string fileNameField;
        private string fileAesField;
        private string originalHashField;
        private long originalLengthField;
        private string fromUserField;
        private string toUserField;

        public string id { get { return idField; } set { idField = value; RaisePropertyChanged("id"); } }
        public string[] contentMirrors { get { return contentMirrorsField; } set { contentMirrorsField = value; RaisePropertyChanged("contentMirrors"); } }
        public string fileName { get { return fileNameField; } set { fileNameField = value; RaisePropertyChanged("fileName"); } }
        public string fileAes { get { return fileAesField; } set { fileAesField = value; RaisePropertyChanged("fileAes"); } }
        public string originalHash { get { return originalHashField; } set { originalHashField = value; RaisePropertyChanged("originalHash"); } }
        public long originalLength { get { return originalLengthField; } set { originalLengthField = value; RaisePropertyChanged("originalLength"); } }
        public string fromUser { get { return fromUserField; } set { fromUserField = value; RaisePropertyChanged("fromUser"); } }
        public string toUser { get { return toUserField; } set { toUserField = value; RaisePropertyChanged("toUser"); } }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [Serializable]
    public partial class uploadStatus : INotifyPropertyChanged
    {
        private string idField;
        private string checksumField;
        private long fileLengthField;
        private DateTime uploadModifiedDateField;
        private DateTime holdTimeField;
        private bool holdTimeSpecifiedField;
        private bool isBlockedField;
        private bool isDeletedField;
        private bool isCanceledField;

        public string id { get { return idField; } set { idField = value; RaisePropertyChanged("id"); } }
        public string checksum { get { return checksumField; } set { checksumField = value; RaisePropertyChanged("checksum"); } }
        public long fileLength { get { return fileLengthField; } set { fileLengthField = value; RaisePropertyChanged("fileLength"); } }
        public DateTime uploadModifiedDate { get { return uploadModifiedDateField; } set { uploadModifiedDateField = value; RaisePropertyChanged("uploadModifiedDate"); } }
        public DateTime holdTime { get { return holdTimeField; } set { holdTimeField = value; RaisePropertyChanged("holdTime"); } }
        public bool holdTimeSpecified { get { return holdTimeSpecifiedField; } set { holdTimeSpecifiedField = value; RaisePropertyChanged("holdTimeSpecified"); } }
        public bool isBlocked { get { return isBlockedField; } set { isBlockedField = value; RaisePropertyChanged("isBlocked"); } }
        public bool isDeleted { get { return isDeletedField; } set { isDeletedField = value; RaisePropertyChanged("isDeleted"); } }
        public bool isCanceled { get { return isCanceledField; } set { isCanceledField = value; RaisePropertyChanged("isCanceled"); } }

        /// <summary>
        /// holdTime as a nullable value: null while holdTimeSpecified is false.
        /// </summary>
        public DateTime? holdTimeNullable
        {
            get { return holdTimeSpecified ? holdTime : (DateTime?)null; }
            set
            {
                holdTimeSpecified = value.HasValue;
                if (value.HasValue) { holdTime = value.Value; }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [Serializable]
    public partial class uploadIps
    {
        private string idField;
        private string[] fromUserIPField;
        private string[] toUserIPField;

        public string id { get { return idField; } set { idField = value; } }
        public string[] fromUserIP { get { return fromUserIPField; } set { fromUserIPField = value; } }
        public string[] toUserIP { get { return toUserIPField; } set { toUserIPField = value; } }
    }
}
