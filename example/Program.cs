/*
 * Pushes a short and a double, pops them in reverse so left is -2 and right 1.5, adds and compares
 * them as doubles, then stores 300 into a short array cell through an accessor.
 */
using System;

public partial class BytecodeInterpreter
{
    public static void Main()
    {
        EvalStack stack = new EvalStack();
        stack.Add(new Int16Value(-2));
        stack.Add(new DoubleValue(1.5));
        StackValue right = stack.RemoveLast();
        StackValue left = stack.RemoveLast();
        Console.WriteLine("-2 + 1.5 = " + DoubleValue.Add(left, right).AsDouble());
        Console.WriteLine("compare flags: " + DoubleValue.CompareDoubles(left, right).AsInt32());

        short[] cells = new short[2];
        new ArrayAccessor(cells, 1).SetFromObject(300);
        Console.WriteLine("cells[1] = " + cells[1]);
    }
}
