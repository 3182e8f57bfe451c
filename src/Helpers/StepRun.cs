using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AutoMate.Plugins.Cryptography.Actions;
using AutoMate.Plugins.Cryptography.Constructs;
using AutoMate.Plugins.Cryptography.Data;
using AutoMate.Plugins.Cryptography.Dataset;

namespace AutoMate.Plugins.Cryptography.Helpers
{
    /// <summary>
    /// One run of a file step: every source is tried, each gives a result row, the rows go to the
    /// result dataset when one is named, and then the first failure is raised.
    /// </summary>
    public class StepRun
    {
        private readonly List<object> rows = new List<object>();
        private Exception failure;

        /// <summary>
        /// Runs the work for one source; the row records whether it succeeded and why not.
        /// </summary>
        public void File(FileConstruct row, Action work)
        {
            try
            {
                work();
                row.Result = true;
            }
            catch (Exception e)
            {
                row.Error = e.Message;
                if (failure == null) failure = e;
            }
            rows.Add(row);
        }

        /// <summary>
        /// Runs a verifying work for one source; its row is the dataset the client returns.
        /// </summary>
        public void Verify(string source, string destination, Func<VerifyDataset> work)
        {
            VerifyDataset row;
            try
            {
                row = work();
            }
            catch (Exception e)
            {
                row = new VerifyDataset { Source = source, Destination = destination };
                if (failure == null) failure = e;
            }
            rows.Add(row);
        }

        /// <summary>
        /// Sends the rows to the dataset and raises the first failure: an error of the host as it
        /// is, anything else through the activity's translation.
        /// </summary>
        public void Finish(IContext context, string dataset, Func<Exception, AutoMateException> translate)
        {
            if (!string.IsNullOrEmpty(dataset))
                context.PopulateDataset(dataset, rows);
            if (failure is AutoMateException)
                throw failure;
            if (failure != null)
                throw translate(failure);
        }

        /// <summary>
        /// The activity's code with the failure's message.
        /// </summary>
        public static Func<Exception, AutoMateException> As(CryptographyErrors code)
        {
            return e => new ActivityException(code, e.Message);
        }

        /// <summary>
        /// The key ids of the keys, joined by ';' for a result row.
        /// </summary>
        public static string KeyIds(IEnumerable<LegacyKey> keys)
        {
            return string.Join(";", keys.Select(k => k.KeyId));
        }
    }
}
