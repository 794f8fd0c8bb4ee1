/*
 * Lets a model expose its company id for reading and writing.
 */
namespace Dallanix.Elasticsearch
{
    public interface IESModel
    {
        long CompanyId { get; set; }
    }
}
