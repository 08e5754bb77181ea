// Stand-in for Volo.Abp.Timing: the clock application services read.
namespace Volo.Abp.Timing;

public interface IClock
{
    DateTime Now { get; }
}

public class Clock : IClock
{
    public DateTime Now => DateTime.Now;
}
