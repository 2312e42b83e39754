namespace CY.Belge;

public class BelgeIcerigi { }
public class BelgeYazici : BelgeIcerigi { }
