/*
 * Static generic data access for entity type T over a MongoDB collection obtained from
 * Mongo.Instance. Most reads build a list of field conditions, optionally add isDeleted == false,
 * AND them together, and then return a list, a count or one page using skip and limit. Delete
 * prefers a soft delete: if T has an isDeleted property, it stamps updatedDate, sets the flag and
 * saves through Update; otherwise it removes the document.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System.Reflection;
using System.Dynamic;

namespace _3DRoomSafeLogin
{
    /// <summary>
    /// All members are static, so callers use the type directly, for example
    /// Repository&lt;T&gt;.GetAll(), and the collection is whichever one Mongo.Instance maps to T.
    /// </summary>
    public class Repository<T>
    {
        public static T Insert(T item)
        {
            return Mongo.Instance.Insert<T>(item);
        }
        public static bool Update(T item)
        {
            return Mongo.Instance.UpdateEntity<T>(item);
        }
        /// <summary>
        /// Returns default(T) when no document matches, including a soft-deleted one when
        /// checkDelete is true; ObjectId.Parse throws if id is not a valid ObjectId string.
        /// </summary>
        public static T Get(string id, bool checkDelete = true)
        {
            MongoCollection<T> col = Mongo.Instance.GetCollection<T>();
            List<IMongoQuery> tempList = new List<IMongoQuery>();
            tempList.Add(Query.EQ("_id", ObjectId.Parse(id)));
            // An equality test on false does not match documents that lack the isDeleted field, so
            // such documents are excluded whenever checkDelete is true.
            if (checkDelete)
                tempList.Add(Query.EQ("isDeleted", false));

            return col.Find(Query.And(tempList)).FirstOrDefault<T>();
        }
        public static List<T> GetAll(bool checkDelete = true)
        {
            MongoCollection<T> col = Mongo.Instance.GetCollection<T>();

            List<IMongoQuery> tempList = new List<IMongoQuery>();
            // With the filter off, FindAll returns every document, soft-deleted ones included.
            if (checkDelete)
            {
                tempList.Add(Query.EQ("isDeleted", false));
                return col.Find(Query.And(tempList)).ToList<T>();
            }
            else
                return col.FindAll().ToList<T>();
        }
        public static long GetAllCount(bool checkDelete = true)
        {
            MongoCollection<T> col = Mongo.Instance.GetCollection<T>();

            List<IMongoQuery> tempList = new List<IMongoQuery>();
            if (checkDelete)
            {
                tempList.Add(Query.EQ("isDeleted", false));
                // Count is evaluated on the server with the same filter as GetAll, so it can size
                // the pages of GetAllWithPaging.
                return col.Find(Query.And(tempList)).Count();
            }
            else
                return col.FindAll().Count();
        }
        /// <summary>
        /// pageNumber is 1-based: with pageSize 20 and pageNumber 3, the skip is (3-1)*20 = 40, so
        /// documents 41 to 60 come back, or fewer on the last page.
        /// </summary>
        public static List<T> GetAllWithPaging(int pageSize = 20, int pageNumber = 1, bool checkDelete = true)
        {
            MongoCollection<T> col = Mongo.Instance.GetCollection<T>();

            List<IMongoQuery> tempList = new List<IMongoQuery>();
            if (checkDelete)
            {
                tempList.Add(Query.EQ("isDeleted", false));
                return col.Find(Query.And(tempList)).SetSkip((pageNumber - 1) * pageSize)
            .SetLimit(pageSize).ToList<T>();

            }
            else
                return col.FindAll().SetSkip((pageNumber - 1) * pageSize)
            .SetLimit(pageSize).ToList<T>();
        }
        /// <summary>
        /// Because value is dynamic, the Query.EQ overload and the conversion of value to a BSON
        /// value are resolved at runtime from the value's actual type.
        /// </summary>
        public static List<T> GetWithQuery(string key, dynamic value, bool checkDelete = true)
        {
            MongoCollection<T> col = Mongo.Instance.GetCollection<T>();

            List<IMongoQuery> tempList = new List<IMongoQuery>();
            tempList.Add(Query.EQ(key, value));
            if (checkDelete)
                tempList.Add(Query.EQ("isDeleted", false));

            return col.Find(Query.And(tempList)).ToList<T>();
        }
        public static List<T> GetWithQueriesAndPaging(string key, dynamic value, int pageSize = 20, int pageNumber = 1, bool checkDelete = true)
        {
            MongoCollection<T> col = Mongo.Instance.GetCollection<T>();

            List<IMongoQuery> tempList = new List<IMongoQuery>();
            tempList.Add(Query.EQ(key, value));
            if (checkDelete)
                tempList.Add(Query.EQ("isDeleted", false));

            return col.Find(Query.And(tempList)).SetSkip((pageNumber - 1) * pageSize)
            .SetLimit(pageSize).ToList<T>();
        }
        public static long GetWithQueryCount(string key, dynamic value, bool checkDelete = true)
        {
            MongoCollection<T> col = Mongo.Instance.GetCollection<T>();

            List<IMongoQuery> tempList = new List<IMongoQuery>();
            tempList.Add(Query.EQ(key, value));
            if (checkDelete)
                tempList.Add(Query.EQ("isDeleted", false));

            return col.Find(Query.And(tempList)).Count();
        }
        /// <summary>
        /// Every dictionary entry becomes an exact-match condition, and all must hold. For example,
        /// {"role":"admin","active":true} matches only documents that have both values.
        /// </summary>
        public static List<T> GetWithQueries(Dictionary<string, dynamic> itemList, bool checkDelete = true)
        {
            MongoCollection<T> col = Mongo.Instance.GetCollection<T>();

            List<IMongoQuery> tempList = new List<IMongoQuery>();
            foreach (KeyValuePair<string, dynamic> iq in itemList)
                tempList.Add(Query.EQ(iq.Key, iq.Value));

            if (checkDelete)
                tempList.Add(Query.EQ("isDeleted", false));

            IMongoQuery query = Query.And(tempList);
            return col.Find(query).ToList<T>();
        }
        public static List<T> GetWithQueriesAndPaging(Dictionary<string, dynamic> itemList, int pageSize = 20, int pageNumber = 1, bool checkDelete = true)
        {
            MongoCollection<T> col = Mongo.Instance.GetCollection<T>();

            List<IMongoQuery> tempList = new List<IMongoQuery>();
            foreach (KeyValuePair<string, dynamic> iq in itemList)
                tempList.Add(Query.EQ(iq.Key, iq.Value));

            if (checkDelete)
                tempList.Add(Query.EQ("isDeleted", false));

            IMongoQuery query = Query.And(tempList);
            return col.Find(query)
                .SetSkip((pageNumber - 1) * pageSize)
            .SetLimit(pageSize).ToList<T>();
        }
        /// <summary>
        /// Each value is used as a regex pattern rather than an exact value, so it must be a
        /// string. Without anchors it matches anywhere in the field and is case-sensitive, so "ann"
        /// matches "Joanna" but not "Ann".
        /// </summary>
        public static List<T> SearchWithPaging(Dictionary<string, dynamic> itemList, int pageSize = 20, int pageNumber = 1, bool checkDelete = true)
        {
            MongoCollection<T> col = Mongo.Instance.GetCollection<T>();

            List<IMongoQuery> tempList = new List<IMongoQuery>();
            foreach (KeyValuePair<string, dynamic> iq in itemList)
                tempList.Add(Query.EQ(iq.Key, BsonRegularExpression.Create(new Regex(iq.Value))));

            if (checkDelete)
                tempList.Add(Query.EQ("isDeleted", false));

            IMongoQuery query = Query.And(tempList);
            return col.Find(query)
                .SetSkip((pageNumber - 1) * pageSize)
            .SetLimit(pageSize).ToList<T>();
        }
        /// <summary>
        /// Uses the same exact-match filter as GetWithQueries, so it gives the total count for the
        /// pages of GetWithQueriesAndPaging.
        /// </summary>
        public static long GetWithQueriesCount(Dictionary<string, dynamic> itemList, bool checkDelete = true)
        {
            MongoCollection<T> col = Mongo.Instance.GetCollection<T>();

            List<IMongoQuery> tempList = new List<IMongoQuery>();
            foreach (KeyValuePair<string, dynamic> iq in itemList)
                tempList.Add(Query.EQ(iq.Key, iq.Value));

            if (checkDelete)
                tempList.Add(Query.EQ("isDeleted", false));

            return col.Find(Query.And(tempList)).Count();
        }
        /// <summary>
        /// Returns false when no document with this id is found. Otherwise it returns the result of
        /// the soft-delete update or of the hard delete.
        /// </summary>
        public static bool Delete(string id)
        {
            T item = Mongo.Instance.Get<T>(id);
            if (item != null)
            {
                if (HasProperty(item, "isDeleted"))
                {
                    // updatedDate is set in local time, and the assignment is skipped if T has no
                    // writable property with that name; the change reaches the database only
                    // through the Update call below.
                    TrySetProperty(item, "updatedDate", DateTime.Now);
                    TrySetProperty(item, "isDeleted", true);
                    return Update(item);
                }
                else
                {
                    return Mongo.Instance.DeleteEntity<T>(id);
                }
            }
            else
                return false;
        }
        /// <summary>
        /// The answer comes from the public properties of T alone; obj is not inspected.
        /// </summary>
        static bool HasProperty(T obj, string propertyName)
        {
            return typeof(T).GetProperty(propertyName) != null;
        }
        /// <summary>
        /// Looks up the property on the runtime type of obj and skips it silently when it is
        /// missing or read-only, so callers get no error for absent fields.
        /// </summary>
        private static void TrySetProperty(object obj, string property, object value)
        {
            var prop = obj.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance);
            if (prop != null && prop.CanWrite)
                prop.SetValue(obj, value, null);
        }
    }
}
