using System;

namespace DataLayer
{
    /// <summary>
    /// class represent the entity that store metadata
    /// </summary>
    public class MetaDataEntity<T> where T : class,new()
    {

        /// <summary>
        /// Construtor to create empty objeect
        /// </summary>
        public MetaDataEntity()
        {
        }

        /// <summary>
        /// Constrctor use when converting from meaddata to MetaDataEntity instant
        /// </summary>
        public MetaDataEntity(T metadata)
        {
            MetaData = metadata;
        }
        

        public string Revision;


        public T MetaData { get; set; }

        public DateTime? LastModified { get; set; }
        public DateTime LastModifiedDate => LastModified ?? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

        public static implicit operator T(MetaDataEntity<T> o)
        {
            return o ?.MetaData;
        }
    }
}   
