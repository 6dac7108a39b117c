/*
 * Derives network facts from an ElectronicsState: placing or reusing people by organisation and
 * city, rating an organisation's presence in a city and whether a link is plausible, and
 * formatting game time. Person placement and presence both special-case the plot's mastermind
 * organisation and city.
 */
using CovertAction.Core.Shared;
using CovertAction.Msc;
namespace CovertAction.Core.Electronics;
public static class IntelligenceRules
{
    private const int MastermindSlot = 0;

    public static int FindOrCreatePersonQuiet(ElectronicsState state,int org,int city,int bits)
    {
        // An existing person of this organisation in this city is reused and gains the new role
        // bits.
        for(int i=0;i<state.Nperson;i++) { var p=state.Ps[i]; if(p.Org==org&&p.Loc==city) { p.Role|=(short)bits; return i; } }
        int slot;
        // Draws until a slot has Face 0 and is not slot 0; the draws are used up even when bits is
        // 0 and -1 is returned.
        do { slot=GameLibrary.RandomBelow(state.Random,64); }while(state.Ps[slot].Face!=0||slot==MastermindSlot);
        if(org==state.Pl.BigOrg&&city==state.Pl.BigLoc) slot=MastermindSlot;
        if(bits==0) return -1;
        var r=state.Ps[slot]; r.Org=(short)org; r.Loc=(short)city; r.Clues=slot!=MastermindSlot?(short)0:state.Pl.Clues; r.Role=(short)bits; r.Rknown=0; r.Intel=0;
        // Ordinary faces are 1–32766, with the low bit set in about one case of three; the
        // mastermind takes the plot's face.
        if(slot!=MastermindSlot) { r.Face=(short)(GameLibrary.RandomBelow(state.Random,32766)+1); if(GameLibrary.RandomBelow(state.Random,3)==0) r.Face|=1; } else r.Face=state.Pl.BigFace;
        r.Alert=0; return slot;
    }
    public static int OrgPresence(ElectronicsState state,int city,int orgNo)
    {
        var c=state.Ct[city]; var o=state.Org[orgNo]; int d=GameLibrary.KeyDistance(c.Climate,o.Climate); int p=C16.Div(C16.Int((c.Police+4)*o.Size),C16.Int(d+1));
        // Positive presence is rescaled by Covert, plus 1, and capped at 5.
        if(p>0){ _=C16.Div(C16.Int(60*p),o.Covert); p=C16.Div(C16.Int(6*p),o.Covert)+1; p=Math.Min(p,5);} 
        // The mastermind's home always rates 1; on difficulty 0, city 1 rates at least 1 for the
        // organisation of Ac[0]'s person.
        if(city==state.Pl.BigLoc&&orgNo==state.Pl.BigOrg) p=1; if(p<=0&&state.Diff==0&&city==1&&state.Ps[state.Ac[0].Who].Org==orgNo) p=1; return p;
    }
    public static bool OrgLinkPlausible(ElectronicsState state,int org,int other,int city)
    { int weighted=GameLibrary.KeyDistance(state.Org[org].Climate,state.Org[other].Climate)*3/2+GameLibrary.KeyDistance(state.Org[org].Climate,state.Ct[city].Climate); return 4*OrgPresence(state,city,other)+16>weighted; }
    public static string FormatGameTime(ElectronicsState state,int seconds)
    {
        // Minutes wrap each day: seconds 3725 with Gtime 600 gives 662 minutes, shown as 11:02:05.
        int tm=unchecked((ushort)(seconds/60+state.Gtime))%1440; int h=tm/60,m=tm%60,s=seconds%60;
        // Only digit positions 0, 1, 3, 4, 6 and 7 are overwritten, so the separators come from
        // ClockText.
        var c=state.ClockText.ToCharArray(); if(c.Length<8) throw new InvalidOperationException($"the clock text \"{state.ClockText}\" is shorter than hh:mm:ss");
        (c[0],c[1])=TwoDigits(h);(c[3],c[4])=TwoDigits(m);(c[6],c[7])=TwoDigits(s);
        state.ClockText=new string(c); return state.ClockText;
    }
    private static (char High,char Low) TwoDigits(int value)=>((char)(value/10+'0'),(char)(value%10+'0'));
}
public sealed class IntelligenceTexts
{
    public string CodedMessage{get;set;}="";
    public string MeetingNotes{get;set;}="";
    public string NewInformation{get;set;}="";
    public string AdditionalInformation{get;set;}="";
    public string AfterName{get;set;}="";
    public string Learned{get;set;}="";
    public string On{get;set;}="";
    public string BeforeDay{get;set;}="";
    public string OfThe{get;set;}="";
    public string In{get;set;}="";
    public string LineEnd{get;set;}="";
    public string Empty{get;set;}="";
    public string FaceOnly{get;set;}="";
    public string BuildingIn{get;set;}="";
}
