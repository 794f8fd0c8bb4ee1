namespace Dallanix.Elasticsearch
{
}
