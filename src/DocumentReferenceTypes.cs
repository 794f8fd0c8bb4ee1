/*
 * Declares no named members; default(DocumentReferenceTypes) is simply 0.
 */
namespace Dallanix.Elasticsearch
{
    public enum DocumentReferenceTypes
    {
    }
}
