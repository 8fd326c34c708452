// Stand-in for MongoDB's legacy C# driver (package mongocsharpdriver, not served here) and for the
// MongoDB server behind it (none can be had here). It keeps every collection in memory, holds only
// the members that src/ calls, under the driver's names, and leaves the BSON work to MongoDB.Bson.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoDB.Driver
{
    public class MongoClient
    {
        /// <summary>
        /// The connection string is ignored here, whereas the driver's client would parse it and
        /// reach that server; every client in this process shares the same in-memory databases.
        /// </summary>
        public MongoClient(string connectionString) { }

        public MongoServer GetServer() => new MongoServer();
    }

    public class MongoServer
    {
        // The one in-memory server of this process: its databases by name.
        private static readonly Dictionary<string, MongoDatabase> databases = new Dictionary<string, MongoDatabase>();

        public MongoDatabase GetDatabase(string name)
        {
            if (!databases.TryGetValue(name, out var database))
                databases[name] = database = new MongoDatabase();
            return database;
        }
    }

    public class MongoDatabase
    {
        private readonly Dictionary<string, List<BsonDocument>> collections = new Dictionary<string, List<BsonDocument>>();

        public MongoCollection<T> GetCollection<T>(string name)
        {
            if (!collections.TryGetValue(name, out var documents))
                collections[name] = documents = new List<BsonDocument>();
            return new MongoCollection<T>(documents);
        }
    }

    public class WriteConcernResult
    {
        internal WriteConcernResult(long documentsAffected) { DocumentsAffected = documentsAffected; }

        public long DocumentsAffected { get; }
    }

    public interface IMongoQuery { }

    // A query is a document, { name: value } or { $and: [query, ...] }, as the server takes it.
    public class QueryDocument : BsonDocument, IMongoQuery
    {
        public QueryDocument(string name, BsonValue value) : base(name, value) { }

        /// <summary>
        /// Names are looked up only at the top level, so a dotted path such as a.b matches nothing
        /// here, while the server would descend into embedded documents.
        /// </summary>
        internal static bool Matches(BsonDocument document, BsonDocument query) => query.All(e => e.Name == "$and"
            ? e.Value.AsBsonArray.All(q => Matches(document, q.AsBsonDocument))
            : document.TryGetValue(e.Name, out var field) && (e.Value is BsonRegularExpression pattern
                ? field.IsString && pattern.ToRegex().IsMatch(field.AsString)
                : field.CompareTo(e.Value) == 0));
    }

    // Documents are kept in insertion order, the collection's natural order.
    public class MongoCollection<T>
    {
        private readonly List<BsonDocument> documents;

        internal MongoCollection(List<BsonDocument> documents) { this.documents = documents; }

        public WriteConcernResult Insert(T item)
        {
            if (BsonSerializer.LookupSerializer<T>() is IBsonIdProvider ids && ids.GetDocumentId(item, out var id, out _, out var generator)
                && generator != null && generator.IsEmpty(id))
                ids.SetDocumentId(item, generator.GenerateId(this, item));
            // Unlike the server, which rejects a document whose _id is already present, this stub
            // adds the duplicate anyway.
            documents.Add(item.ToBsonDocument());
            return new WriteConcernResult(1);
        }

        public WriteConcernResult Save(T item)
        {
            var document = item.ToBsonDocument();
            int index = documents.FindIndex(d => d["_id"].Equals(document["_id"]));
            if (index < 0)
                documents.Add(document);
            else
                documents[index] = document;
            return new WriteConcernResult(1);
        }

        public WriteConcernResult Remove(IMongoQuery query)
        {
            return new WriteConcernResult(documents.RemoveAll(d => QueryDocument.Matches(d, (BsonDocument)query)));
        }

        public MongoCursor<T> Find(IMongoQuery query) => new MongoCursor<T>(documents, (BsonDocument)query);

        public MongoCursor<T> FindAll() => new MongoCursor<T>(documents, new BsonDocument());
    }

    public class MongoCursor<T> : IEnumerable<T>
    {
        private readonly List<BsonDocument> documents;
        private readonly BsonDocument query;
        private int skip, limit;

        internal MongoCursor(List<BsonDocument> documents, BsonDocument query) { this.documents = documents; this.query = query; }

        public MongoCursor<T> SetSkip(int skip) { this.skip = skip; return this; }

        public MongoCursor<T> SetLimit(int limit) { this.limit = limit; return this; }

        // Like the server's count, it leaves skip and limit aside.
        public long Count() => Matching().Count;

        public IEnumerator<T> GetEnumerator() => Matching().Skip(skip).Take(limit == 0 ? int.MaxValue : limit)
            .Select(d => BsonSerializer.Deserialize<T>(d)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private List<BsonDocument> Matching() => documents.Where(d => QueryDocument.Matches(d, query)).ToList();
    }
}

namespace MongoDB.Driver.Builders
{
    public static class Query
    {
        public static IMongoQuery EQ(string name, BsonValue value) => new QueryDocument(name, value);

        public static IMongoQuery And(IEnumerable<IMongoQuery> queries) => new QueryDocument("$and", new BsonArray(queries.Cast<BsonDocument>()));
    }
}
