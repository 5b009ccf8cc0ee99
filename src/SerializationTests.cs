/*
 * Manual round-trip check for SaveGameSerializer. TestSerialization builds a GameState that covers
 * plain fields, a private byte behind a property, an auto property, structs, shared and separate
 * class references, and one- and two-dimensional arrays. It saves the state to a file, loads it
 * back through a LoadParamFilename, and logs the values.
 */
using UnityEngine;

public class SerializationTests {

    /// <summary>
    /// Reference type, used to see whether shared instances are still shared after loading.
    /// </summary>
    public class GameStateTestClass
    {
        public ushort testValue;
    }
    
    public class GameState
    {
        public int someVariable;
        private byte somePrivateVariable;

        public GameStateTestStruct a;
        public GameStateTestStruct b;
        public GameStateTestClass c;
        //aliasing
        public GameStateTestClass d;
        //number dependendant
        public GameStateTestClass e;

        public string SomeString { get; set; }
        /// <summary>
        /// Wraps the private field, so this value survives the round trip only if the serializer
        /// reaches private state or properties.
        /// </summary>
        public byte someProperty { get { return somePrivateVariable; } set { somePrivateVariable = value; } }
        public sbyte[] someArray;
        public GameStateTestStruct[,] someStructArray;
        public GameStateTestClass[] someClassArray;
    }

    /// <summary>
    /// Value type, so fields a and b and every cell of the 2D array hold their own copies.
    /// </summary>
    public struct GameStateTestStruct
    {
        public int testValue;
    }

    public static void TestSerialization()
    {
        string testFile = "SerializationTest.bin";
        GameState gameState = new GameState();
        gameState.someVariable = 42;
        gameState.someProperty = 88;
        gameState.a.testValue = 10;
        gameState.b.testValue = 20;
        gameState.SomeString = "Hello world";
        GameStateTestClass testClass = new GameStateTestClass();
        testClass.testValue = 30;
        gameState.c = testClass;
        gameState.d = testClass;
        GameStateTestClass testClass2 = new GameStateTestClass();
        testClass2.testValue = 40;
        gameState.e = testClass2;
        gameState.someArray = new sbyte[] { 1, 2, -3 };
        // A 3×2 array, so Length logs 6. Only [2,0]=-1 and [0,1]=1 are set; the other cells stay
        // 0.
        gameState.someStructArray = new GameStateTestStruct[3, 2];
        gameState.someStructArray[2, 0].testValue = -1;
        gameState.someStructArray[0, 1].testValue = 1;
        // Slots 0 and 1 reuse testClass and testClass2, so they alias c and d, and e.
        gameState.someClassArray = new GameStateTestClass[] { testClass, testClass2, new GameStateTestClass() };
        gameState.someClassArray[2].testValue = 50;

        // Writes "SerializationTest.bin" relative to the current working directory.
        SaveGameSerializer.Save(testFile, gameState);
        // The LoadParam's version keeps its default, Legacy, so Load reads the profile block with
        // ReadProfileFromLegacyReplay.
        GameState resultState = (GameState)new SaveGameSerializer.LoadParamFilename { filename = testFile }.Load();
        Debug.Log("Save game loaded " + resultState.someVariable + " " + resultState.someProperty + " " + resultState.a.testValue + " " + resultState.b.testValue);
        // c and d point at one object before saving. If loading keeps that link, both log 33
        // (30+1+2) and e logs 44; separate copies would log 31 and 32.
        resultState.c.testValue++;
        resultState.d.testValue+=2;
        resultState.e.testValue+=4;
        Debug.Log("test class " + resultState.c.testValue + " " + resultState.d.testValue + " " + resultState.e.testValue);
        Debug.Log("test string " + resultState.SomeString);
        Debug.Log("test array " + resultState.someArray.Length + " " + resultState.someArray[0] + " " + resultState.someArray[1] + " " + resultState.someArray[2]);
        Debug.Log("test struct " + resultState.someStructArray.Length + " " + resultState.someStructArray[0, 0].testValue + " " + resultState.someStructArray[0,1].testValue + " " + resultState.someStructArray[1,0].testValue + " " + resultState.someStructArray[1,1].testValue + " " + resultState.someStructArray[2,0].testValue + " " + resultState.someStructArray[2,1].testValue );
        // If references stay shared across the whole graph, slots 0 and 1 show the increments made
        // above (33 and 44) and slot 2 shows 50.
        Debug.Log("test class " + resultState.someClassArray.Length + " " + resultState.someClassArray[0].testValue + " " + resultState.someClassArray[1].testValue + " " + resultState.someClassArray[2].testValue);
    }
    
}
