/*
 * Document kinds; FindJobs chooses its status filter by this value.
 */
namespace Dallanix.Elasticsearch
{
    public enum IndexDocumentType
    {
        ContactEsModel = 1,
        ProductEsModel = 3,
        DocumentEsModel = 5,
        IntegrityCheckESModel = 7
    }
}
