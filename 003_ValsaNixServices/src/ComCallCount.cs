namespace ValsaNix.Services;

/// <summary>종류(kind)별 누적 호출 횟수와 소요 시간(ms).</summary>
public sealed record ComCallCount(int Calls, double Ms);
