/*
 * Checks that GenerateReport on both deDefinition and deInstance throws InvalidOperationException,
 * using a connect string that names only a provider and a local server.
 */
using System;
using welraLia.valtaLio;
using Xunit;

namespace welraLia.Tests
{
    public class ReportTests
    {
        [Fact]
        public void generateReportStopsAtTheLicence()
        {
            string sConnectString = "Provider=MySqlClient;Server=127.0.0.1;";
            Assert.Throws<InvalidOperationException>(() => new deDefinition(sConnectString, "d1", "u", "u").GenerateReport("", ""));
            Assert.Throws<InvalidOperationException>(() => new deInstance(sConnectString, "i1", "u", "u").GenerateReport("", "u", ""));
        }
    }
}
