// The .NET process that the tests attach to: each line on stdin runs Work.Sum, which is compiled
// on its first call, and the process exits when stdin closes.
System.Console.WriteLine("ready");
while (System.Console.ReadLine() is { } line)
{
    System.Console.WriteLine(Work.Sum(int.Parse(line)));
}

static class Work
{
    public static int Sum(int count)
    {
        var total = 0;
        for (var i = 0; i < count; i++)
        {
            total += i;
        }

        return total;
    }
}
