/*
 * Builds the plug-in's action and checks what a host would list: the group name, the activity ids
 * in their order, a resolved label for each activity, the offered key sizes, and the declared
 * errors compared with the CryptographyErrors values.
 */
using System.Collections.Generic;
using System.Linq;
using AutoMate.Common.Attributes;
using AutoMate.Plugins.Cryptography.Actions;
using Xunit;
using R = AutoMate.Resources.Plugins.Cryptography.R;

namespace AutoMate.Plugins.Cryptography.Tests
{
    /// <summary>
    /// The catalogue job: what the host reads from the plug-in to list it.
    /// </summary>
    public class CatalogueTests
    {
        [Fact]
        public void ThePluginListsItsGroupActivitiesKeySizesAndErrors()
        {
            var action = new CryptographyAction();

            Assert.Equal("Cryptography", new CryptographyPlugin().Group);
            Assert.Equal(new[] { "encrypt_sign", "decrypt_verify", "encrypt", "decrypt", "sign", "verify", "create", "delete", "generate_key_files" },
                action.ActivityOrder.Select(t => Metadata.Of<ActivityAttribute>(t).Id));
            foreach (var type in action.ActivityOrder)
            {
                var meta = Metadata.Of<ActivityMetadataAttribute>(type);
                // A label that comes back equal to its own resource key means the lookup found no
                // text, so each label must differ from its key.
                Assert.NotEqual(meta.LabelResource, Metadata.Text(meta.ResourceClass, meta.LabelResource));
            }
            Assert.Equal(new[] { "1024", "2048", "4096", "8192" }, CryptographyAction.GetKeySizes());

            var errors = new List<AutoMateException>();
            action.DeclareExceptions(errors);
            // Both sides become sets of codes, so a code declared twice counts once and order does
            // not matter.
            Assert.Subset(new HashSet<int>(errors.Select(e => e.Code)),
                new HashSet<int>(System.Enum.GetValues(typeof(CryptographyErrors)).Cast<int>()));
            // One declared error is checked down to its message, which must be the text from the
            // resource class.
            Assert.Contains(errors, e => e.Code == (int)CryptographyErrors.InputPathInvalid && e.Message == R.ErrorInputPathInvalid);
        }
    }
}
