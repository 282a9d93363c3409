namespace Roip.Dispatch;
public sealed record PttPress(string? ChannelKey=null);
public sealed class PttScopeGesture
{
    readonly PttGesture raw=new();
    bool suspended=true;
    bool card=true;
    public void Suspend(bool value){suspended=value;raw.Suspend(value);card=true;}
    public void Disarm(){raw.Disarm();card=true;}
    public PttPress? Update(bool keyboard,bool mouse,bool physicalKeyHeld,string? card)
    {
        // A press that started on a card is ignored until the card is released once.
        if(card==null)this.card=false;
        if(suspended)return null;
        // A card press disarms the key and mouse gesture so the two never both trigger.
        if(card is not null){raw.Disarm();return this.card?null:new PttPress(card);}
        return raw.Update(keyboard,mouse,physicalKeyHeld)?new PttPress():null;
    }
}
