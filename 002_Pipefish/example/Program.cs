/*
 * Hosts one activity space over a message store kept in a fresh temporary folder, attaches a clock
 * with its own state storage and a greeter, then asks the greeter for a greeting from outside any
 * actor and prints the reply.
 */
using System;
using System.IO;
using Pipefish;
using Pipefish.Core;
using Pipefish.Hosting;
using Pipefish.Persistence.Filesystem;
using Pipefish.Standard;
using Pipefish.Transport.Filesystem;
using Pipefish.WellKnown.Timing;

// One space over a message store in a temporary folder, with a clock and one actor, asked from
// outside any actor.
var folder = Path.Combine(Path.GetTempPath(), "pipefish-example-" + Guid.NewGuid().ToString("N"));
// The nested usings dispose the space before the store, so the space unsubscribes while the store
// still exists.
using (var store = new DirectoryMessageStore(Path.Combine(folder, "queues")))
using (var space = new ActivitySpace("Example", store))
{
    var clock = new Clock();
    ((IPersistentActor)clock).AttachStorage(new DirectoryActorStorage(Path.Combine(folder, "state")).GetStorageFor("Clock"));
    space.Attach("Clock", clock, clock.Dispose);
    space.Attach("Greeter", new Greeter(), () => { });
    // Start comes after both Attach calls, so messages the store already holds find their actors
    // attached.
    space.Start();

    // Result blocks until the reply arrives or the ten-second timeout ends; the id resolves to
    // "Greeter@Example".
    var reply = space.RequestAsync<Greeting>(space.WellKnownActorId("Greeter"), new Greet("world"), TimeSpan.FromSeconds(10)).Result;
    Console.WriteLine(reply.Text);
}
// This runs after both usings end, so the store and space are disposed before their folder is
// deleted.
Directory.Delete(folder, true);

class Greet : IMessage
{
    public Greet(string name) { this.Name = name; }
    public string Name { get; private set; }
}

class Greeting : IMessage
{
    public Greeting(string text) { this.Text = text; }
    public string Text { get; private set; }
}

class Greeter : Actor, IReceive<Greet>
{
    public void Receive(Greet greet)
    {
        // Reply swaps sender and recipient and records the request's id as In-Reply-To.
        this.Space.Send(greet.GetMessage().Reply(new Greeting("Hello, " + greet.Name + "!")));
    }
}
