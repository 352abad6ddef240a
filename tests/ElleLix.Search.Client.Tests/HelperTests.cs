/*
 * Checks four helpers. ConvertToQueueMessage turns JSON into a typed queue message, or into a
 * NotAcceptable failure. The search service base URI is built from a registry value and falls back
 * when the value is absent. SubstringAnalyzer splits a string into suffixes. LazyList initializes
 * itself on first enumeration. The registry test changes HKLM and puts back the earlier value, and
 * it deletes the root key only if the test created it.
 */
using ElleLix.Historian.Models;
using ElleLix.Search.Client.Models;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net;
using Xunit;

namespace ElleLix.Search.Client.Tests
{
    /// <summary>
    /// Queue messages, the service address, SubstringAnalyzer and LazyList.
    /// </summary>
    public class HelperTests
    {
        [Fact]
        public void ConvertToQueueMessage_ReadsAMessage()
        {
            // The Documents entries are read back by key, so each document deserializes to a keyed
            // object in which "name" maps to "pump".
            QueueMessageOperationResponse response = QueueMessageHelper.ConvertToQueueMessage(
                "{\"IndexName\":\"equipment\",\"Operation\":\"Upsert\",\"Documents\":[{\"id\":\"1\",\"name\":\"pump\"}]}");
            Assert.True(response.Success);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("equipment", response.Message.IndexName);
            Assert.Equal(SearchIndexOperation.Upsert, response.Message.Operation);
            Assert.Equal("pump", response.Message.Documents.Single()["name"]);
        }

        /// <summary>
        /// The cases are whitespace only, truncated JSON, and an Operation value that is not a
        /// SearchIndexOperation member. Each must give NotAcceptable with a null Message instead of
        /// throwing.
        /// </summary>
        [Theory]
        [InlineData(" ")]
        [InlineData("{\"IndexName\":")]
        [InlineData("{\"IndexName\":\"equipment\",\"Operation\":\"Rename\"}")]
        public void ConvertToQueueMessage_BadMessageIsNotAcceptable(string json)
        {
            QueueMessageOperationResponse response = QueueMessageHelper.ConvertToQueueMessage(json);
            Assert.False(response.Success);
            Assert.Equal(HttpStatusCode.NotAcceptable, response.StatusCode);
            Assert.Null(response.Message);
            Assert.StartsWith("Invalid indexing message.", response.ErrorDescription);
        }

        [Fact]
        public void SearchServiceAddress_ComesFromTheRegistryOrDefaults()
        {
            const string rootPath = @"SOFTWARE\ElleLix";
            const string valueName = "SearchServiceHost";
            // Registry64 selects the 64-bit view, so the test reads and writes the same key
            // whether its process is 32-bit or 64-bit.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                bool created;
                // This records whether SOFTWARE\ElleLix existed before CreateSubKey makes it. The
                // finally block deletes the whole tree only when this test created it.
                using (RegistryKey root = baseKey.OpenSubKey(rootPath))
                {
                    created = root == null;
                }
                RegistryKey key = baseKey.CreateSubKey(rootPath + @"\Historian\Setup");
                // The current value is saved so that a real machine setting survives the test.
                object previous = key.GetValue(valueName);
                try
                {
                    // Passing false makes DeleteValue a no-op when the value is absent, instead of
                    // throwing.
                    key.DeleteValue(valueName, false);
                    Assert.Equal(new Uri("http://127.0.0.1:32570"), SearchClientHelper.GetSearchServiceBaseUriFromRegistry());

                    key.SetValue(valueName, "localhost");
                    Assert.Equal(new Uri("http://localhost:32570"), SearchClientHelper.GetSearchServiceBaseUriFromRegistry());
                    Assert.Equal(new Uri("http://localhost:32570"), SearchClientHelper.GetSearchServiceBaseUri());
                }
                finally
                {
                    if (previous != null)
                    {
                        key.SetValue(valueName, previous);
                    }
                    else
                    {
                        key.DeleteValue(valueName, false);
                    }
                    key.Dispose();
                    if (created)
                    {
                        baseKey.DeleteSubKeyTree(rootPath);
                    }
                }
            }
        }

        [Fact]
        public void SubstringAnalyzer_GivesSuffixesNotStartingWithASpace()
        {
            // For "ab cd" the whole input is not returned. The suffixes from index 1 on are "b
            // cd", " cd", "cd" and "d", and " cd" is dropped because it starts with a space.
            Assert.Equal(new[] { "b cd", "cd", "d" }, SearchIndexClient.SubstringAnalyzer("ab cd"));
        }

        [Fact]
        public void LazyList_IsInitializedOnFirstUse()
        {
            var list = new LazyList<string>();
            Assert.False(list.IsInitialized);
            // Assert.Empty enumerates the list, and that enumeration is what sets IsInitialized. A
            // list built from items is initialized at once.
            Assert.Empty(list);
            Assert.True(list.IsInitialized);
            Assert.True(new LazyList<string>(new[] { "a" }).IsInitialized);
        }
    }
}
