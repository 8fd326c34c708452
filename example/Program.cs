/*
 * Runs each Repository<Room> call once, printing its result. It inserts four rooms, reads one back
 * by id, updates it, then lists, counts, pages and filters them. Last, it deletes that room and
 * lists the rooms with and without the deleted ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _3DRoomSafeLogin;
using MongoDB.Bson;

// ToList forces every insert to happen here and keeps the input order, so rooms[1] is bob.
var rooms = new[] { ("alice", 1), ("bob", 2), ("carol", 2), ("dave", 3) }
    .Select(r => Repository<Room>.Insert(new Room { name = r.Item1, number = r.Item2 })).ToList();
var bob = rooms[1];
Console.WriteLine($"inserted with id: {bob.Id}");
Console.WriteLine($"fetched by id: {Repository<Room>.Get(bob.Id.ToString()).name}");
// The change lives only on the local object until Update writes it back.
bob.number = 5;
Console.WriteLine($"updated: {Repository<Room>.Update(bob)}, number now {Repository<Room>.Get(bob.Id.ToString()).number}");
Console.WriteLine($"all: {Names(Repository<Room>.GetAll())}, count {Repository<Room>.GetAllCount()}");
Console.WriteLine($"page 2 of size 2: {Names(Repository<Room>.GetAllWithPaging(2, 2))}");
// bob's number is 5 by now, so only carol still has 2.
Console.WriteLine($"number 2: {Names(Repository<Room>.GetWithQuery("number", 2))}");
Console.WriteLine($"name carol and number 2: {Names(Repository<Room>.GetWithQueries(new Dictionary<string, dynamic> { ["name"] = "carol", ["number"] = 2 }))}");
Console.WriteLine($"names matching 'a', page 1 of size 2: {Names(Repository<Room>.SearchWithPaging(new Dictionary<string, dynamic> { ["name"] = "a" }, 2, 1))}");
Console.WriteLine($"deleted bob: {Repository<Room>.Delete(bob.Id.ToString())}");
Console.WriteLine($"all: {Names(Repository<Room>.GetAll())}; with deleted ones: {Names(Repository<Room>.GetAll(false))}");

static string Names(IEnumerable<Room> rooms) => string.Join(", ", rooms.Select(r => r.name));

public class Room
{
    public ObjectId Id { get; set; }
    public string name { get; set; }
    public int number { get; set; }
    public bool isDeleted { get; set; }
    public DateTime updatedDate { get; set; }
}
