/*
 * Records one file's outcome: source and destination paths, a single signer and recipient name, a
 * success flag and an error message. The constructor sets each string to empty so readers need not
 * check for null, while Result starts false.
 */
namespace AutoMate.Plugins.Cryptography.Constructs
{
    public class FileConstruct
    {
        private string sourceLocation;
        public string Source
        {
            get { return sourceLocation; }
            set { sourceLocation = value; }
        }

        private string signer;
        public string Signer
        {
            get { return signer; }
            set { signer = value; }
        }
        
        private string recipient;
        public string Recipient
        {
            get { return recipient; }
            set { recipient = value; }
        }

        private string destination;
        public string Destination
        {
            get { return destination; }
            set { destination = value; }
        }

        /// <summary>
        /// Result and Error are set independently, and nothing keeps Error empty when Result is
        /// true.
        /// </summary>
        private bool result;
        public bool Result
        {
            get { return result; }
            set { result = value; }
        }

        private string error;
        public string Error
        {
            get { return error; }
            set { error = value; }
        }

        public FileConstruct()
        {
            Source = string.Empty;
            Destination = string.Empty;
            Signer = string.Empty;
            Error = string.Empty;
            Recipient = string.Empty;
        }
    }
}
