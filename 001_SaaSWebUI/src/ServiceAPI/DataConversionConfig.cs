/*
 * Holds the status of one data conversion as a data contract, so DataContractSerializer includes
 * each of its five DataMember-marked properties.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
namespace SaaS.WebUI.ServiceAPI
{
    [DataContract]
    public class DataConversionConfig
    {
        [DataMember]
        public String ConversionId { get; set; }
        [DataMember]
        public int ConvertedItemsCount { get; set; }
        [DataMember]
        public IList<String> Errors { get; set; }
        [DataMember]
        public int Progress { get; set; }
        [DataMember]
        public DataConversionState State { get; set; }
    }
}
