/*
 * Wraps one shared connection to the Security database on a local MongoDB server and keeps each
 * type T in a collection named after the type. It offers insert, whole-document save, lookup by
 * ObjectId and hard removal by ObjectId.
 */
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

namespace _3DRoomSafeLogin
{
    public class Mongo
    {
        public static readonly Mongo Instance = new Mongo();

        private readonly MongoDatabase database = new MongoClient("mongodb://localhost").GetServer().GetDatabase("Security");

        public MongoCollection<T> GetCollection<T>()
        {
            return database.GetCollection<T>(typeof(T).Name);
        }
        public T Insert<T>(T item)
        {
            GetCollection<T>().Insert(item);
            return item;
        }
        public bool UpdateEntity<T>(T item)
        {
            return GetCollection<T>().Save(item).DocumentsAffected > 0;
        }
        public T Get<T>(string id)
        {
            // ObjectId.Parse throws FormatException on a malformed id, and no match yields
            // default(T).
            return GetCollection<T>().Find(Query.EQ("_id", ObjectId.Parse(id))).FirstOrDefault<T>();
        }
        public bool DeleteEntity<T>(string id)
        {
            return GetCollection<T>().Remove(Query.EQ("_id", ObjectId.Parse(id))).DocumentsAffected > 0;
        }
    }
}
