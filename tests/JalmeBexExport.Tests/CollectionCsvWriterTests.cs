/*
 * Checks CollectionCsvWriter against a temporary CSV file: a first write adds the header and rows,
 * a later write with a longer list appends only the new tail, and a file that already has content
 * keeps it and takes the rows on their own lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalmebex.CsvOutput;
using Jalmebex.Domain;
using Jalmebex.Views;
using Xunit;

namespace JalmeBexExport.Tests
{
    public class CollectionCsvWriterTests : IDisposable
    {
        /// <summary>
        /// A fresh name for each test, since xUnit builds a new instance per test and Dispose
        /// deletes the file afterwards.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");

        public void Dispose()
        {
            File.Delete(_file);
        }

        /// <summary>
        /// Table rows, oldest first as the program writes them.
        /// </summary>
        private static List<ICsvConvertable> Rows(params int[] minutes)
        {
            return minutes.Select(m => (ICsvConvertable)new Measurement(TonometerDescriptionTests.Reading(m, eye: Eye.Right), "HOME2")).ToList();
        }

        [Fact]
        public void ASecondSaveAppendsOnlyTheRowsAfterTheFilesLastLine()
        {
            var writer = new CollectionCsvWriter();
            var rows = Rows(0, 1, 2);

            Assert.True(writer.WriteCollection(_file, rows.Take(2).ToList()));
            // The full list repeats the two rows already written, yet the expected file holds each
            // row once, so only the third is appended.
            Assert.True(writer.WriteCollection(_file, rows));

            Assert.Equal(new[] { rows[0].GetCsvHeaders() }.Concat(rows.Select(r => r.Serialize())), File.ReadAllLines(_file));
            // An empty list writes nothing and reports false.
            Assert.False(writer.WriteCollection(_file, Rows()));
        }

        [Theory]
        [InlineData("")]
        [InlineData("a line of another program")]
        public void AnExistingFileGetsAHeaderWhenEmptyAndItsLastLineClosed(string content)
        {
            File.WriteAllText(_file, content);
            var rows = Rows(5);

            Assert.True(new CollectionCsvWriter().WriteCollection(_file, rows));

            // Empty content gets the header first; other content stays as the first line with no
            // header added.
            Assert.Equal(new[] { content == "" ? rows[0].GetCsvHeaders() : content, rows[0].Serialize() }, File.ReadAllLines(_file));
        }
    }
}
