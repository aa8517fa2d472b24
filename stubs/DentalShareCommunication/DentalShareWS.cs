// Stand-in for the maker's server client library: the data classes of the old (V10) web service,
// in the form of generated web-service classes, with the members that the download client uses.
using System;
using System.ComponentModel;

namespace DentalShareCommunication.DentalShareWS
{
    [Serializable]
    public partial class fileInfo : INotifyPropertyChanged
    {
        private string idField;
        private string fileNameField;
        private string fileAesField;
        private string originalHashField;
        private long originalLengthField;
        private string fromUserField;
        private string toUserField;
        private string checksumField;
        private long fileLengthField;
        private DateTime uploadCreationDateField;
        private DateTime uploadModifiedDateField;
        private DateTime holdTimeField;
        private bool holdTimeSpecifiedField;
        private bool isBlockedField;
        private bool isDeletedField;
        private string[] mirrorsField;
        private string[] fromUserIPField;
        private string[] toUserIPField;

        public string id { get { return idField; } set { idField = value; RaisePropertyChanged("id"); } }
        public string fileName { get { return fileNameField; } set { fileNameField = value; RaisePropertyChanged("fileName"); } }
        public string fileAes { get { return fileAesField; } set { fileAesField = value; RaisePropertyChanged("fileAes"); } }
        public string originalHash { get { return originalHashField; } set { originalHashField = value; RaisePropertyChanged("originalHash"); } }
        public long originalLength { get { return originalLengthField; } set { originalLengthField = value; RaisePropertyChanged("originalLength"); } }
        public string fromUser { get { return fromUserField; } set { fromUserField = value; RaisePropertyChanged("fromUser"); } }
        public string toUser { get { return toUserField; } set { toUserField = value; RaisePropertyChanged("toUser"); } }
        public string checksum { get { return checksumField; } set { checksumField = value; RaisePropertyChanged("checksum"); } }
        public long fileLength { get { return fileLengthField; } set { fileLengthField = value; RaisePropertyChanged("fileLength"); } }
        public DateTime uploadCreationDate { get { return uploadCreationDateField; } set { uploadCreationDateField = value; RaisePropertyChanged("uploadCreationDate"); } }
        public DateTime uploadModifiedDate { get { return uploadModifiedDateField; } set { uploadModifiedDateField = value; RaisePropertyChanged("uploadModifiedDate"); } }
        public DateTime holdTime { get { return holdTimeField; } set { holdTimeField = value; RaisePropertyChanged("holdTime"); } }
        public bool holdTimeSpecified { get { return holdTimeSpecifiedField; } set { holdTimeSpecifiedField = value; RaisePropertyChanged("holdTimeSpecified"); } }
        public bool isBlocked { get { return isBlockedField; } set { isBlockedField = value; RaisePropertyChanged("isBlocked"); } }
        public bool isDeleted { get { return isDeletedField; } set { isDeletedField = value; RaisePropertyChanged("isDeleted"); } }
        public string[] mirrors { get { return mirrorsField; } set { mirrorsField = value; RaisePropertyChanged("mirrors"); } }
        public string[] fromUserIP { get { return fromUserIPField; } set { fromUserIPField = value; RaisePropertyChanged("fromUserIP"); } }
        public string[] toUserIP { get { return toUserIPField; } set { toUserIPField = value; RaisePropertyChanged("toUserIP"); } }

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
    public partial class extendedFileInfo : fileInfo
    {
    }
}
