// Stand-in for the document database client's FieldStorage (no registry here serves that client):
// whether an index stores the values of its fields.
namespace Raven.Abstractions.Indexing
{
    public enum FieldStorage
    {
        Yes,
        No
    }
}
