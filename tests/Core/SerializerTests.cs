/*
 * Round-trips objects through the save serializers: a whole GameState through SaveGameSerializer,
 * and a large list through KiteSerializer's writer flushed in slices, checking values and shared
 * references.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

public class SerializerTests
{
	[Fact]
	public void ASaveRoundTripKeepsValuesAndSharedObjects()
	{
		SerializationTests.GameState state = new SerializationTests.GameState();
		state.someVariable = 42;
		state.someProperty = 88;
		state.SomeString = "Hello world";
		state.c = new SerializationTests.GameStateTestClass { testValue = 30 };
		// d and the first array entry share c, so the loaded copy must keep one object for all
		// three, not three equal ones.
		state.d = state.c;
		state.someArray = new sbyte[] { 1, 2, -3 };
		// Only element [2, 0] of the 3 by 2 struct array is set; the rest stay default.
		state.someStructArray = new SerializationTests.GameStateTestStruct[3, 2];
		state.someStructArray[2, 0].testValue = -1;
		state.someClassArray = new[] { state.c, new SerializationTests.GameStateTestClass { testValue = 50 } };

		SerializationTests.GameState loaded = (SerializationTests.GameState)SaveGameSerializer.DeserializeObject(SaveGameSerializer.SerializeObject(state));

		Assert.Equal(42, loaded.someVariable);
		Assert.Equal(88, loaded.someProperty);
		Assert.Equal("Hello world", loaded.SomeString);
		Assert.Same(loaded.c, loaded.d);
		Assert.Same(loaded.c, loaded.someClassArray[0]);
		Assert.Equal(50, loaded.someClassArray[1].testValue);
		Assert.Equal(new sbyte[] { 1, 2, -3 }, loaded.someArray);
		Assert.Equal(-1, loaded.someStructArray[2, 0].testValue);
	}

	[Fact]
	public void ASaveWrittenOverSeveralSlicesReadsBackWhole()
	{
		List<object> graph = new List<object>();
		for (int i = 0; i < 200; i++)
		{
			graph.Add(new Dictionary<string, int> { { "n", i } });
		}
		MemoryStream stream = new MemoryStream();
		KiteSerializer.ObjectWriter writer = new KiteSerializer.ObjectWriter { writer = new BinaryWriter(stream) };
		writer.WriteObject(graph, false);
		// Each flush writes part of the queued objects; looping until QueueCount is zero leaves
		// the whole graph in the stream.
		while (writer.QueueCount != 0)
		{
			writer.FlushObjectQueuePartBasedOnTime();
		}
		// Rewinding is needed because writing left the position at the stream's end.
		stream.Position = 0;
		List<object> loaded = (List<object>)new KiteSerializer.ObjectReader { reader = new BinaryReader(stream) }.ReadObjectResult();
		Assert.Equal(200, loaded.Count);
		Assert.Equal(199, ((Dictionary<string, int>)loaded[199])["n"]);
	}
}
