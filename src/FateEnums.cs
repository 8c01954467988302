namespace FateBound
{
    // 难度档位（见 Plugin 的「难度」说明）。
    public enum FateDifficulty
    {
        Easy,
        Normal,
        Hell,
        Custom
    }

    // 界面文字的语言（见 Plugin 的 Language 说明）。
    public enum FateLanguage
    {
        English,
        Chinese,
        Auto
    }

    // 链条怎么连（见 Plugin 的「链条拓扑」说明）。
    public enum FateChainTopology
    {
        Ring,
        NearestWeb,
        AllPairs
    }
}
