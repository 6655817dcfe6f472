namespace LocoNS;

partial class MDnsClient
{
}
