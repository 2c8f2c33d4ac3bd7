// Stand-in for the document database client's index creation tasks (no registry here serves that
// client). In place of the database server, Run computes an index over documents held in memory:
// each map over the documents of its type, then the reduce, where there is one, over what the maps
// emit. Maps here emit the index's result type.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Raven.Abstractions.Indexing;

namespace Raven.Client.Indexes
{
    public abstract class AbstractGenericIndexCreationTask<TReduceResult>
    {
        private readonly List<System.Func<IEnumerable<object>, IEnumerable>> maps = new List<System.Func<IEnumerable<object>, IEnumerable>>();

        protected Expression<System.Func<IEnumerable<TReduceResult>, IEnumerable>> Reduce { get; set; }

        /// <summary>
        /// Asks the server to store every field. Rows computed in memory are the emitted objects
        /// themselves, so every field is already there.
        /// </summary>
        protected void StoreAllFields(FieldStorage storage)
        {
        }

        protected void AddMapOver<TSource>(Expression<System.Func<IEnumerable<TSource>, IEnumerable>> map)
        {
            var compiled = map.Compile();
            this.maps.Add(documents => compiled(documents.OfType<TSource>()));
        }

        /// <summary>
        /// Computes the rows of this index over the given documents.
        /// </summary>
        public IList<TReduceResult> Run(IEnumerable<object> documents)
        {
            var documentList = documents.ToList();
            var mapped = this.maps.SelectMany(map => map(documentList).Cast<TReduceResult>()).ToList();
            if (this.Reduce == null)
                return mapped;

            return this.Reduce.Compile()(mapped).Cast<TReduceResult>().ToList();
        }
    }

    public abstract class AbstractMultiMapIndexCreationTask<TReduceResult> : AbstractGenericIndexCreationTask<TReduceResult>
    {
        protected void AddMap<TSource>(Expression<System.Func<IEnumerable<TSource>, IEnumerable>> map)
        {
            this.AddMapOver(map);
        }
    }

    public abstract class AbstractIndexCreationTask<TDocument, TReduceResult> : AbstractGenericIndexCreationTask<TReduceResult>
    {
        private Expression<System.Func<IEnumerable<TDocument>, IEnumerable>> map;

        protected Expression<System.Func<IEnumerable<TDocument>, IEnumerable>> Map
        {
            get { return this.map; }
            set
            {
                this.map = value;
                this.AddMapOver(value);
            }
        }
    }
}
