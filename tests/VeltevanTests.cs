using System;
using System.Collections.Generic;
using System.IO;
using Veltevan;
using Xunit;

namespace Tests
{
    public class CsvArrayTests
    {
        [Fact]
        public void V1_QuotedLineWithTimestampReadsAndWritesBack()
        {
            CSVArray csv = new CSVArray();
            DateTime dflt = new DateTime(2001, 1, 1);
            Assert.True(csv.AddLineFromText("2020-01-02 03:04:05,a,\"b,\"\"c\"\"\",d", dflt));
            CSVLine line = csv[0];
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), line.timestamp);
            Assert.Equal(new[] { "a", "b,\"c\"", "d" }, line.items);
            string text = line.AsString(",", true);
            Assert.Equal("2020-01-02 03:04:05,a,\"b,\"\"c\"\"\",d", text);

            // read back, it is the same line
            csv.AddLineFromText(text, dflt);
            Assert.Equal(line.items, csv[1].items);
            Assert.Equal(line.timestamp, csv[1].timestamp);
        }
    }
}
