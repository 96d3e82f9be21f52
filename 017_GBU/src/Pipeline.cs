/*
 * Holds one pipeline's settings: its downloader, the time zone for date fields (UTC unless set),
 * its mappings and its data processors. RunJob requires a downloader and skips null list entries.
 */
using System;
using System.Collections.Generic;
using GBU.Downloaders;

namespace GBU
{
    public class Pipeline
    {
        public Pipeline(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public string RecId { get; set; }

        public TimeZoneInfo TimeZone { get; set; } = TimeZoneInfo.Utc;

        public FileDownloader Downloader { get; set; }

        public List<Mapping> Mappings { get; } = new List<Mapping>();

        public List<DataProcessor> DataProcessors { get; } = new List<DataProcessor>();
    }
}
