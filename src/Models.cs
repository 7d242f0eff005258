namespace LanSniffer
{
    /// <summary>
    /// Values rise with seriousness, from Info up to High.
    /// </summary>
    public enum Severity { Info = 0, Low = 1, Medium = 2, High = 3 }

    public enum Proto { Other = 0, Arp = 1, Tcp = 2, Udp = 3, Icmp = 4, Igmp = 5 }
}
