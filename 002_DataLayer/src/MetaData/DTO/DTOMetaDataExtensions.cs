using DataLayer.Revisions.R1;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.DTO;

namespace DataLayer.MetaData.DTO
{
    public static class DTOMetaDataExtensions
    {
        public static TDTOMetaData Get<TDTOMetaData, TMetaData>(this IMetaDataRegistry registry, string id, ISessionContext session, IConnection outerConnection = null) 
            where TDTOMetaData : class, IDTOMetaData
            where TMetaData : class, IReadOnlyMetaData
        {
            // Fetch the meta data
            var metaData = registry.Get<TMetaData>(id, session, outerConnection);

            // Map the meta data to the specific dto
            var dtoMetaData = DTOMetaDataMapper.Instance.Map<TMetaData, TDTOMetaData>(metaData);

            // Return the dto
            return dtoMetaData;
        }

        // Insert a DTO by mapping it to the corresponding Meta Data object
        public static TDTOMetaData Insert<TDTOMetaData, TMetaData>(this IMetaDataRepository repository, TDTOMetaData dtoValue, ISessionContext session, IConnection outerConnection = null)
            where TDTOMetaData : class, IDTOMetaData
            where TMetaData : class, IReadOnlyMetaData, IMetaData
        {
            // Map the DTO to the corresponding Meta Data type object
            var metaData = DTOMetaDataMapper.Instance.Map<TDTOMetaData, TMetaData>(dtoValue);

            // Insert the Meta Data object
            metaData = repository.Insert<TMetaData>(metaData, session, outerConnection);

            // Map the inserted meta data to the corresponding DTO type
            var mappedDto = DTOMetaDataMapper.Instance.Map<TMetaData, TDTOMetaData>(metaData);

            // Return the mapped DTO
            return mappedDto;
        }

        // Update a DTO by mapping it to the corresponding Meta Data object
        public static TDTOMetaData Update<TDTOMetaData, TMetaData>(this IMetaDataRepository repository, TDTOMetaData dtoValue, ISessionContext session, IConnection outerConnection = null)
            where TDTOMetaData : class, IDTOMetaData
            where TMetaData : class, IReadOnlyMetaData, IMetaData
        {
            // Map the DTO to the corresponding Meta Data type object
            var metaData = DTOMetaDataMapper.Instance.Map<TDTOMetaData, TMetaData>(dtoValue);

            // Update the Meta Data object
            metaData = repository.Update<TMetaData>(metaData, session, outerConnection);

            // Map the updated meta data to the corresponding DTO type
            var mappedDto = DTOMetaDataMapper.Instance.Map<TMetaData, TDTOMetaData>(metaData);

            // Return the mapped DTO
            return mappedDto;
        }
    }
}
