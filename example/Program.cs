/*
 * Example: reads a greeting through Cache<T> and squares through Manager<T,Key>, printing whether
 * each value was computed or came from memcached. The memcached nodes are the arguments, for
 * example 127.0.0.1:11211; a second run finds every value stored.
 */
using System;
using Mirinex.Cache.Memcached;

var nodes = args;
var computed = false;

var greeting = new Cache<Text>(TimeSpan.FromMinutes(5), "example greeting", p => { computed = true; return new Text { Value = "Hello, " + p }; }, "world", nodes);
show("greeting", greeting.Get().Value);

var squares = Manager<Text, int>.GetSafeInstance("example squares", n => { computed = true; return new Text { Value = (n * n).ToString() }; }, TimeSpan.FromMinutes(5), nodes);
foreach (var n in new[] { 2, 3, 2 }) show("square of " + n, squares.Get(n).Value);

void show(string name, string value)
{
    Console.WriteLine($"{name}: {value} ({(computed ? "computed" : "from memcached")})");
    computed = false;
}

class Text
{
    public string Value { get; set; }
}
