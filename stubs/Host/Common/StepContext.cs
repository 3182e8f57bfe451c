// Stand-in for the host automation program: the context a step runs in. Secrets are stored
// encrypted with AES under a key derived from the action's CryptPassphrase; datasets are kept as
// rows of column values. Written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AutoMate.Plugins;

namespace AutoMate.Common.Plugins.Activities
{
    public class StepContext : IContext
    {
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("step-secrets");
        private readonly byte[] key;

        public StepContext(ActionInfo action)
        {
            using (var derive = new Rfc2898DeriveBytes(action.CryptPassphrase ?? string.Empty, Salt, 10000))
                key = derive.GetBytes(32);
            Datasets = new List<KeyValuePair<string, List<Dictionary<string, string>>>>();
        }

        /// <summary>The datasets the step populated, in order: name, then rows of column values.</summary>
        public List<KeyValuePair<string, List<Dictionary<string, string>>>> Datasets { get; private set; }

        public string Encrypt(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                var plain = Encoding.UTF8.GetBytes(text);
                var cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        public string Decrypt(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var data = Convert.FromBase64String(text);
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = data.Take(16).ToArray();
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
            }
        }

        /// <summary>Columns are the rows' public properties.</summary>
        public void PopulateDataset(string name, IEnumerable rows)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new DatasetPopulationException();
            var table = new List<Dictionary<string, string>>();
            foreach (var row in rows)
                table.Add(row.GetType().GetProperties().ToDictionary(pi => pi.Name,
                    pi => Convert.ToString(pi.GetValue(row, null))));
            Datasets.Add(new KeyValuePair<string, List<Dictionary<string, string>>>(name, table));
        }
    }
}
