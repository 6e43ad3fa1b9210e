/*
 * Serves five browser overlay pages for a live battle and the JSON state that those pages poll.
 * Map registers two GET routes. One returns a single HTML page with the requested view kind
 * written into its script. The other turns the bridge's latest battle state into a snapshot and
 * caches the serialized text under a shared lock for up to 250 ms per bridge instance and battle
 * version, so several views polling at once share one build. SnapshotAsync first collects every
 * user id it will show, fetches their photos concurrently, then reads fighters, podium, wins, feed
 * and last winners into anonymous objects.
 */
using System.Globalization;
using System.Text.Json;
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace SyreMex.App.Services;

/// <summary>
/// Overlays de «Battle Royale» live (Roblox, B1.23): efectos y poderes,
/// posiciones, minimapa, alerta del ganador y victorias.
/// </summary>
public static class RobloxBattleLayerEndpoints
{
    /// <summary>Las vistas disponibles, en el orden de la ventana "Overlays".</summary>
    public static readonly IReadOnlyList<RobloxRaceLayer> Layers =
    [
        new("feed", "Efectos y poderes", "⚡", "Cada regalo con la foto y el nombre de quien lo recibe, los luchadores que entran y quién elimina a quién.", 640, 560),
        new("list", "Tabla de posiciones", "⚔", "Los luchadores vivos ordenados por vida, con su arma y su barra de vida, y los ganadores al terminar.", 420, 860),
        new("map", "Minimapa", "🗺", "La arena con la foto de cada luchador en su sitio y una línea entre cada pareja que pelea, en tiempo real.", 440, 440),
        new("winner", "Alerta del ganador", "🏆", "Aparece 10 s al terminar cada batalla con el campeón en su podio.", 720, 460),
        new("wins", "Top victorias", "🥇", "Quiénes ganaron más batallas en este LIVE.", 420, 480),
    ];

    // 250 ms: las vistas consultan el estado cada 250–500 ms y basta con armarlo
    // una vez cada 250 ms. El caché queda unido al puente y a la versión de la
    // batalla, así que nunca se reutiliza el de otro LIVE ni el de otra versión.
    /// <summary>Intervalo máximo de reutilización del caché del estado vivo.</summary>
    private static readonly TimeSpan SnapshotReuse = TimeSpan.FromMilliseconds(250);

    /// <summary>Límite de antigüedad del último estado recibido.</summary>
    private static readonly TimeSpan StaleState = TimeSpan.FromSeconds(15);

    /// <summary>Cierre que protege el caché del estado.</summary>
    private static readonly object CacheGate = new();

    /// <summary>Caché del último estado ya puesto al día.</summary>
    private static (RobloxBridge? Bridge, long Version, long Tick, string Json)? _cache;

    /// <summary>HTML que dibuja una vista; el kind se valida antes de emparejarlo.</summary>
    private const string BattleLayerHtml = """
    <!doctype html><html><head><meta charset="utf-8">
    <style>
    :root{--gold:#ffd43b;--panel:rgba(12,12,18,.55);--line:rgba(255,255,255,.14);--font:'Segoe UI',Arial,sans-serif}
    html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent;color:#fff;font-family:var(--font)}
    body{padding:12px 14px 10px 14px;box-sizing:border-box}
    #root{position:relative;width:100%;height:100%}
    .k-list #root,.k-wins #root{max-width:400px}.k-feed #root{max-width:620px}.k-winner #root{max-width:700px;max-height:440px}.k-map #root{max-width:420px;max-height:420px}
    .it{font-weight:800}
    .slab{position:relative;isolation:isolate}
    .slab::before{content:'';position:absolute;inset:0;z-index:-1;background:var(--panel);border:1px solid var(--line);border-radius:12px;box-shadow:0 4px 14px rgba(0,0,0,.25)}
    .slab::after{content:'';position:absolute;z-index:-1;left:0;top:0;bottom:0;width:6px;border-radius:12px 0 0 12px;background:var(--accent,var(--gold))}
    .title{display:flex;align-items:center;height:50px;margin:0;padding:0 8px;font-size:32px;font-weight:900;letter-spacing:.02em;text-transform:uppercase;color:var(--gold);text-shadow:0 2px 4px #000;white-space:nowrap}
    .badge{position:absolute;right:16px;top:-12px;padding:2px 12px;border-radius:12px;background:rgba(18,20,24,.95);border:1px solid var(--gold);font-size:13px;font-weight:800;letter-spacing:.04em;color:#fff;text-shadow:none}
    .av{width:42px;height:42px;border-radius:50%;object-fit:cover;border:3px solid var(--accent,#2da9ed);background:#343941;box-sizing:border-box;flex:none}
    .fb{display:flex;align-items:center;justify-content:center;font-weight:800;font-size:18px;color:#fff;background:var(--accent,#2f81f7)}
    .av.sm{width:28px;height:28px;border-width:2px;font-size:13px}
    .board{position:relative;background:rgba(12,12,18,.38);font-family:'Bahnschrift SemiCondensed','Bahnschrift','Arial Narrow',Arial,sans-serif;text-shadow:0 1px 3px rgba(0,0,0,.9);border:1px solid var(--line);border-radius:12px;padding:4px 8px 8px;box-shadow:0 4px 14px rgba(0,0,0,.25)}
    .rows{position:relative}
    .row{position:absolute;left:0;right:0;height:52px;display:flex;align-items:center;gap:10px;padding:0 10px 0 18px;border-radius:8px;transition:top .6s cubic-bezier(.3,1.25,.5,1),opacity .4s}
    .row.flow{position:relative}
    .row::before{content:'';position:absolute;left:5px;top:8px;bottom:8px;width:5px;border-radius:3px;background:var(--accent,var(--gold))}
    .row.hot{background:rgba(255,212,59,.2)}
    .row .av{width:40px;height:40px;border-width:2px;font-size:17px}
    .pl{width:34px;text-align:center;font-size:28px;font-weight:900;flex:none}.p1{color:var(--gold)}.p2{color:#d7dde5}.p3{color:#e0915a}
    .nm{flex:1;min-width:0}
    .nt{font-size:24px;font-weight:700;line-height:1.15;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
    .hp{height:6px;margin-top:3px;border-radius:3px;background:rgba(255,255,255,.15);overflow:hidden}.hp i{display:block;height:100%;border-radius:3px;transition:width .4s}
    .val{font-size:23px;font-weight:700;color:#c9d1dc;white-space:nowrap}.val.gold{color:var(--gold)}
    .wp{display:inline-flex;align-items:center;justify-content:center;width:30px;height:30px;margin-right:6px;border-radius:50%;font-size:17px;vertical-align:middle;text-shadow:none;background:rgba(255,255,255,.12);box-shadow:inset 0 0 0 2px var(--wc,rgba(255,255,255,.35))}
    .more{margin-top:4px;padding-left:18px;font-size:18px;color:#b8c0cc;font-weight:700}
    .empty{padding:6px 20px;font-size:16px;color:#b8c0cc}
    #fx{position:relative}
    .banner{display:flex;align-items:center;gap:16px;min-height:84px;margin:0 0 12px;padding:10px 20px 10px 22px;animation:pop .4s ease-out}
    .banner .icon{font-size:46px;line-height:1;flex:none}
    .banner .bh{font-size:30px;font-weight:900;letter-spacing:.03em;text-transform:uppercase;line-height:1.1;text-shadow:0 2px 4px #000}
    .banner .bl{margin-top:4px;font-size:28px;font-weight:800;line-height:1.15;display:flex;flex-wrap:wrap;align-items:center;gap:4px 8px;color:var(--accent)}
    .banner .pp{display:inline-flex;align-items:center;gap:8px;font-weight:900;color:#fff}
    .banner .av.sm{width:38px;height:38px;border-width:3px;font-size:18px}
    .banner.out{opacity:0;transform:translateX(-30px);transition:all .5s}
    #winner{display:flex;flex-direction:column;align-items:center;justify-content:center;gap:8px;height:100%;padding:6px 20px;box-sizing:border-box;animation:pop .6s cubic-bezier(.2,1.5,.4,1)}
    #winner .crown{font-size:44px;line-height:1}
    #winner .label{font-size:36px;font-weight:900;letter-spacing:.05em;text-transform:uppercase;color:var(--gold);text-shadow:0 3px 6px #000}
    .podium{display:flex;align-items:flex-end;justify-content:center;gap:22px;width:100%}
    .pw{display:flex;flex-direction:column;align-items:center;gap:6px;min-width:0;flex:1;max-width:210px}
    .pw .av{width:96px;height:96px;border-width:4px;font-size:40px}
    .pw.w1 .av{width:140px;height:140px;border:5px solid var(--gold);font-size:60px}
    .pw .who{max-width:100%;font-size:24px;font-weight:900;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;text-shadow:0 3px 6px #000}
    .pw.w1 .who{font-size:32px}
    .pw .medal{font-size:34px;line-height:1}
    @keyframes pop{from{opacity:0;transform:scale(.6)}to{opacity:1;transform:none}}
    svg{display:block;width:100%;height:100%}
    .pv{position:absolute;left:0;top:-10px;z-index:5;padding:2px 10px;border-radius:12px;background:rgba(18,20,24,.92);border:1px solid rgba(255,255,255,.35);font-size:11px;font-weight:800;letter-spacing:.08em;text-transform:uppercase}
    .pv::before{content:'● ';color:var(--gold)}
    </style></head><body><div id="root"></div><script>
    const KIND='__KIND__';const QUERY=new URLSearchParams(location.search),PREVIEW=QUERY.has('preview');
    document.body.classList.add('k-'+KIND);
    // En la ventana «Overlays» de DLG: a escala de la tarjeta y sobre un fondo de cuadros, como un fondo transparente.
    if(PREVIEW){const z=+QUERY.get('zoom');if(z>0&&z<=1)document.documentElement.style.zoom=z;document.documentElement.style.background='#121418 repeating-conic-gradient(#1a1d23 0 25%,#121418 0 50%) 0 0/28px 28px'}
    const root=document.getElementById('root');
    let data=null,fetchedAt=0,lastKey='';
    const esc=s=>String(s??'').replace(/[&<>"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[c]));
    const COLORS=['#ffd43b','#7ed957','#4aa3ff','#ff5fa2','#28c7d9','#ff8a1f','#9b6bff','#3ddc97','#ff4d6d','#c6ff3d','#e3e8ef','#ffa94d'];
    // Icono y color de cada arma: los de la luz de las armas en Roblox (B1.15).
    const WEAPON={fists:['👊',''],sword:['🗡','#3c8cff'],double:['⚔','#eb3cff'],spear:['🔱','#6eff5a'],hammer:['🔨','#ff6e1e']};
    const colorOf=(p,i)=>(p&&p.color)||COLORS[(i||0)%COLORS.length];
    const initial=n=>esc(String(n||'?').replace('@','').slice(0,1).toUpperCase());
    const avatar=(p,cls,accent)=>{const st=accent?` style="--accent:${esc(accent)}"`:'';return p&&p.photo?`<img class="av ${cls||''}"${st} src="${esc(p.photo)}" alt="">`:`<div class="av fb ${cls||''}"${st}>${initial(p&&p.name)}</div>`};
    const preview=()=>PREVIEW?'<div class="pv it">Vista previa</div>':'';
    const MEDALS=['🥇','🥈','🥉'];
    // Datos de ejemplo para la vista previa de DLG («?preview»): doce luchadores
    // en seis duelos, la vida que baja y sube, un aviso nuevo cada 3,5 s.
    const DEMO_NAMES=['Diego','Isa','Mateo','Thiago','Luna','Santi','Leo','Mia','Valeria','Sofía','Camila','Nico','Pau','Emma'];
    const DEMO_WEAPONS=['fists','sword','fists','double','spear','fists','hammer','fists','sword','fists','spear','fists'];
    function demo(){const t=performance.now()/1000;
     const fighters=DEMO_NAMES.slice(0,12).map((name,k)=>{const duel=k>>1,side=k%2?1:-1;
      const cx=((duel%3)-1)*48,cz=(Math.floor(duel/3)-.5)*60,sway=Math.sin(t*1.7+duel)*2;
      return {id:'d'+k,name,photo:null,color:COLORS[k%COLORS.length],alive:true,weapon:DEMO_WEAPONS[k],
       health:Math.max(8,Math.round(100-((t*6+k*17)%85))),maxHealth:100,x:cx+side*(1.6+sway*.3),z:cz+sway,rival:'d'+(k^1)}});
     [...fighters].sort((a,b)=>b.health-a.health).forEach((f,i)=>f.place=i+1);
     const kinds=['battle_join','battle_sword','battle_ko','battle_double_sword','battle_ki','battle_spear','battle_hammer','battle_ko','battle_giant','battle_revive'];const slot=Math.floor(t/3.5);
     const feed=[1,0].map(j=>{const s=slot-j,k=kinds[((s%kinds.length)+kinds.length)%kinds.length],ko=k==='battle_ko';
      return {id:s,kind:k,ageMs:(t-s*3.5)*1000,actor:{name:ko&&s%2?'':DEMO_NAMES[(s*3+1)%14],photo:null},targets:ko?[{name:DEMO_NAMES[(s*5+2)%14],photo:null}]:[]}});
     return {active:true,live:true,ageMs:0,battle:7,phase:'pelea',timeLeft:120-t%120,alive:12,waiting:0,arena:84,fighters,winners:[],feed,
      wins:[{name:'Diego',photo:null,wins:5},{name:'Isa',photo:null,wins:3},{name:'Mateo',photo:null,wins:3},{name:'Luna',photo:null,wins:2},{name:'Santi',photo:null,wins:1}],
      lastWinners:{battle:6,ageMs:0,winners:[{place:1,name:'Diego',photo:null}]}}}
    async function poll(){
     if(PREVIEW){data=demo();fetchedAt=performance.now();render();setTimeout(poll,1000);return}
     try{const r=await fetch('/battle/state',{cache:'no-store'});if(r.ok){data=await r.json();fetchedAt=performance.now();render()}}catch{}
     setTimeout(poll,500)}
    function battling(){return data&&data.active&&data.live&&data.phase}
    function aliveByPlace(){return (data.fighters||[]).filter(f=>f.alive).sort((a,b)=>(a.place??99)-(b.place??99))}
    const weaponTag=w=>{const look=WEAPON[w]||WEAPON.fists;return `<span class="wp"${look[1]?` style="--wc:${look[1]}"`:''}>${look[0]}</span>`};
    const hpColor=f=>f>.5?'#46dc5a':f>.25?'#ffc828':'#f03c32';
    // Tabla de posiciones: los vivos de más a menos vida; cada fila se desliza a
    // su puesto nuevo. En el podio, el campeón (Roblox B1.23; antes, tres).
    const rowEls={};const ROW=52;
    function renderList(){
     if(!battling()){if(root.innerHTML){root.innerHTML='';for(const k in rowEls)delete rowEls[k]}return}
     if(!document.getElementById('rows'))root.innerHTML=`${preview()}<div class="board"><div class="title it"><span id="lt"></span><span class="badge it" id="lb"></span></div><div class="rows" id="rows"></div><div class="more" id="more"></div></div>`;
     const podium=data.phase==='podio'&&(data.winners||[]).length>0;
     document.getElementById('lt').textContent=data.phase==='espera'?'Inscritos':podium?'Campeón':'Luchadores';
     const lb=document.getElementById('lb');lb.textContent=data.phase==='pelea'?`${data.alive??0} vivos`:'';lb.style.display=lb.textContent?'':'none';
     const list=podium?data.winners.map(w=>({...w,id:'w'+w.place,alive:true})):aliveByPlace();
     const shown=list.slice(0,list.length>12?11:12),rows=document.getElementById('rows'),seen=new Set();
     rows.style.height=(shown.length*ROW)+'px';
     shown.forEach((p,i)=>{seen.add(p.id);let el=rowEls[p.id];
      if(!el){el=document.createElement('div');el.className='row';el.style.top=(i*ROW)+'px';el.style.opacity='0';rows.appendChild(el);rowEls[p.id]=el;requestAnimationFrame(()=>el.style.opacity='1')}
      el.style.top=(i*ROW)+'px';el.style.setProperty('--accent',colorOf(p,i));el.classList.toggle('hot',p.place===1);
      let html;
      if(podium)html=`<div class="pl it p${p.place}">${p.place}</div>${avatar(p)}<div class="nm"><div class="nt">${esc(p.name)}</div></div><div class="val it">${MEDALS[p.place-1]||''}</div>`;
      else{const max=Math.max(1,p.maxHealth||100),f=Math.max(0,Math.min(1,(p.health||0)/max));
       html=`<div class="pl it p${p.place}">${p.place??''}</div>${avatar(p)}<div class="nm"><div class="nt">${esc(p.name)}</div><div class="hp"><i style="width:${(f*100).toFixed(0)}%;background:${hpColor(f)}"></i></div></div><div class="val it${p.place===1?' gold':''}">${weaponTag(p.weapon)}${Math.round(p.health||0)}</div>`}
      if(el.dataset.html!==html){el.innerHTML=html;el.dataset.html=html}});
     for(const id in rowEls)if(!seen.has(id)){rowEls[id].remove();delete rowEls[id]}
     const out=(data.fighters||[]).filter(f=>!f.alive).length,parts=[];
     if(!podium&&list.length>shown.length)parts.push(`+${list.length-shown.length} luchadores más`);
     if(!podium&&out)parts.push(`💀 ${out} eliminado${out===1?'':'s'}`);
     if(data.phase==='espera'&&data.waiting)parts.push(`⏳ ${data.waiting} para la siguiente`);
     document.getElementById('more').textContent=parts.join(' · ')}
    // Top victorias.
    function renderTop(){
     if(!data||!data.active){if(lastKey){root.innerHTML='';lastKey=''}return}
     const items=data.wins||[];
     const rows=items.map((p,i)=>`<div class="row flow${i===0?' hot':''}" style="--accent:${COLORS[i%COLORS.length]}"><div class="pl it p${i+1}">${i+1}</div>${avatar(p)}<div class="nm"><div class="nt">${esc(p.name)}</div></div><div class="val it${i===0?' gold':''}">${p.wins} 🏆</div></div>`).join('');
     const html=`${preview()}<div class="board"><div class="title it">Top victorias</div>${rows||'<div class="empty">Gana una batalla para aparecer aquí.</div>'}</div>`;
     if(html!==lastKey){root.innerHTML=html;lastKey=html}}
    // Efectos y poderes: un cartel por regalo, entrada o eliminación.
    const person=p=>`<span class="pp">${avatar(p,'sm')}<span>${esc(p.name)}</span></span>`;
    const victim=f=>f.targets.length?person(f.targets[0]):'';
    const FX={
     battle_join:['⚔','¡Nuevo luchador!','#4cd964',f=>`${person(f.actor)} entra a la batalla`],
     battle_sword:['🗡','¡Espada!','#3c8cff',f=>`${person(f.actor)} recibe una espada`],
     battle_double_sword:['⚔','¡Doble espada!','#eb3cff',f=>`${person(f.actor)} recibe dos espadas`],
     battle_spear:['🔱','¡Lanza!','#6eff5a',f=>`${person(f.actor)} recibe una lanza`],
     battle_hammer:['🔨','¡Mazo!','#ff6e1e',f=>`${person(f.actor)} recibe el mazo`],
     battle_ki:['✨','¡Ki!','#50dcff',f=>`${person(f.actor)} carga su Ki`],
     battle_giant:['🦶','¡Gigante!','#ff9a28',f=>`${person(f.actor)} se vuelve gigante y aplasta a todos`],
     battle_revive:['💫','¡Revive!','#ffd84a',f=>`${person(f.actor)} vuelve a la batalla`],
     battle_ko:['💀','¡Eliminado!','#ff315a',f=>f.actor.name?`${person(f.actor)} elimina a ${victim(f)}`:`${victim(f)} queda fuera`]};
    const banners=new Map();
    function renderFeed(){
     if(!data||!data.active){if(root.innerHTML){root.innerHTML='';banners.clear()}return}
     if(!document.getElementById('fx'))root.innerHTML=`${preview()}<div id="fx"></div>`;
     const fx=document.getElementById('fx'),since=performance.now()-fetchedAt;
     const fresh=(data.feed||[]).filter(f=>f.ageMs+since<6000).slice(-3),keep=new Set(fresh.map(f=>f.id));
     for(const [id,el] of banners)if(!keep.has(id)){el.classList.add('out');setTimeout(()=>el.remove(),500);banners.delete(id)}
     for(const f of fresh){if(banners.has(f.id))continue;const look=FX[f.kind]||['✨','¡Acción!','#40b9f4',x=>person(x.actor)];
      const el=document.createElement('div');el.className='banner slab';el.style.setProperty('--accent',look[2]);
      // Un combo en un solo cartel: «¡Ki! ×30» y la vida que sumó (4 de noviembre de 2026).
      const times=f.count>1?` ×${f.count}`:'',life=f.life?` · <b>+${f.life} de vida</b>`:'';
      el.innerHTML=`<div class="icon">${look[0]}</div><div><div class="bh it" style="color:${look[2]}">${look[1]}${times}</div><div class="bl">${look[3](f)}${life}</div></div>`;
      fx.prepend(el);banners.set(f.id,el)}}
    // Alerta del ganador, 10 s al terminar cada batalla: el campeón (o los que
    // lleguen) en su podio.
    let winnerShown=null;
    function renderWinner(){
     const w=data&&data.active?data.lastWinners:null,visible=w&&w.ageMs+(performance.now()-fetchedAt)<10000;
     const key=visible?w.battle+'|'+w.winners.map(x=>x.name).join('|'):'';
     if(key===winnerShown)return;winnerShown=key;
     if(!visible){root.innerHTML='';return}
     const order=[2,1,3].map(place=>w.winners.find(x=>x.place===place)).filter(Boolean);
     root.innerHTML=`${preview()}<div id="winner"><div class="crown">🏆</div><div class="label it">${order.length===1?'¡Campeón!':'¡Ganadores!'}</div><div class="podium">${order.map(x=>
      `<div class="pw w${x.place}">${avatar(x,'',x.place===1?COLORS[0]:x.place===2?'#d7dde5':'#e0915a')}<div class="who">${esc(x.name)}</div><div class="medal">${MEDALS[x.place-1]}</div></div>`).join('')}</div></div>`}
    // Minimapa: la arena de baldosas vista desde arriba, la foto de cada luchador
    // en su sitio con su puesto y una línea entre cada pareja que pelea.
    const SIZE=1000,PAD=40,R=30;let svgReady=false,builtHalf=0;const dots={},shown={},links={};
    function toMap(x,z){const half=builtHalf||84,s=(SIZE-2*PAD)/(2*half);return [PAD+(x+half)*s,PAD+(z+half)*s]}
    function setupMap(){
     const half=data.arena||84,cells=Math.round(half*2/12);builtHalf=half;
     let grid='';for(let i=1;i<cells;i++){const p=PAD+i*(SIZE-2*PAD)/cells;grid+=`<line x1="${p}" y1="${PAD}" x2="${p}" y2="${SIZE-PAD}"/><line x1="${PAD}" y1="${p}" x2="${SIZE-PAD}" y2="${p}"/>`}
     root.innerHTML=`${preview()}<svg viewBox="0 0 ${SIZE} ${SIZE}"><defs><clipPath id="c" clipPathUnits="userSpaceOnUse"><circle r="${R}"/></clipPath></defs>
    <rect x="${PAD}" y="${PAD}" width="${SIZE-2*PAD}" height="${SIZE-2*PAD}" rx="18" fill="rgba(12,12,18,.55)" stroke="#000" stroke-width="16" opacity=".6"/>
    <rect x="${PAD}" y="${PAD}" width="${SIZE-2*PAD}" height="${SIZE-2*PAD}" rx="18" fill="rgba(30,32,42,.55)" stroke="#ffd43b" stroke-width="6"/>
    <g stroke="rgba(255,255,255,.12)" stroke-width="2">${grid}</g><g id="links"></g><g id="dots"></g></svg>`;
     svgReady=true}
    function renderMap(){
     if(!battling()){if(svgReady){root.innerHTML='';svgReady=false;for(const k in dots)delete dots[k];for(const k in links)delete links[k]}return}
     if(svgReady&&(data.arena||84)!==builtHalf){svgReady=false;for(const k in dots)delete dots[k];for(const k in links)delete links[k]}
     if(!svgReady)setupMap();
     const layer=document.getElementById('dots'),linkLayer=document.getElementById('links'),seen=new Set(),pairs=new Set();
     aliveByPlace().filter(p=>p.x!=null&&p.z!=null).reverse().forEach(p=>{seen.add(p.id);let g=dots[p.id];const color=colorOf(p,p.place-1);
      if(!g){g=document.createElementNS('http://www.w3.org/2000/svg','g');
       g.innerHTML=(p.photo?`<image href="${esc(p.photo)}" x="-${R}" y="-${R}" width="${2*R}" height="${2*R}" clip-path="url(#c)"/>`:`<circle class="bg" r="${R}"/><text y="11" text-anchor="middle" font-size="32" font-weight="800" fill="#fff" font-family="Segoe UI">${initial(p.name)}</text>`)+
        `<circle class="ring" r="${R}" fill="none" stroke-width="6"/><g transform="translate(26 24)"><rect class="bx" x="-16" y="-14" width="32" height="27" rx="8" stroke="#fff" stroke-width="2.5"/><text class="pn" text-anchor="middle" y="8" font-size="20" font-weight="900" font-family="Segoe UI"></text></g>`;
       dots[p.id]=g}
      layer.appendChild(g);const lead=p.place===1;
      g.querySelector('.ring').setAttribute('stroke',lead?'#ffd43b':color);const bg=g.querySelector('.bg');if(bg)bg.setAttribute('fill',color);
      g.querySelector('.bx').setAttribute('fill',lead?'#ffd43b':'#121418');const pn=g.querySelector('.pn');pn.textContent=p.place??'';pn.setAttribute('fill',lead?'#1a1200':'#fff');
      g.dataset.x=p.x;g.dataset.z=p.z;
      if(p.rival){const key=p.id<p.rival?p.id+'|'+p.rival:p.rival+'|'+p.id;pairs.add(key)}});
     for(const key of pairs){const [a,b]=key.split('|');if(!seen.has(a)||!seen.has(b))continue;
      if(!links[key]){const line=document.createElementNS('http://www.w3.org/2000/svg','line');line.setAttribute('stroke','#ff315a');line.setAttribute('stroke-width','5');line.setAttribute('stroke-linecap','round');line.setAttribute('opacity','.8');linkLayer.appendChild(line);links[key]=line}}
     for(const key in links){const [a,b]=key.split('|');if(!pairs.has(key)||!seen.has(a)||!seen.has(b)){links[key].remove();delete links[key]}}
     for(const id in dots)if(!seen.has(id)){dots[id].remove();delete dots[id];delete shown[id]}}
    let lastFrame=performance.now();
    function animateMap(now){const dt=Math.min(.1,(now-lastFrame)/1000);lastFrame=now;
     if(svgReady){for(const id in dots){const tx=+dots[id].dataset.x||0,tz=+dots[id].dataset.z||0;let p=shown[id];
       p=!p||Math.hypot(tx-p[0],tz-p[1])>40?[tx,tz]:[p[0]+(tx-p[0])*Math.min(1,dt*5),p[1]+(tz-p[1])*Math.min(1,dt*5)];shown[id]=p;
       const [x,y]=toMap(p[0],p[1]);dots[id].setAttribute('transform',`translate(${x.toFixed(1)} ${y.toFixed(1)})`)}
      for(const key in links){const [a,b]=key.split('|');if(!shown[a]||!shown[b])continue;const [x1,y1]=toMap(shown[a][0],shown[a][1]),[x2,y2]=toMap(shown[b][0],shown[b][1]);
       const line=links[key];line.setAttribute('x1',x1.toFixed(1));line.setAttribute('y1',y1.toFixed(1));line.setAttribute('x2',x2.toFixed(1));line.setAttribute('y2',y2.toFixed(1))}}
     requestAnimationFrame(animateMap)}
    function render(){
     if(KIND==='list')renderList();else if(KIND==='wins')renderTop();
     else if(KIND==='map')renderMap();else if(KIND==='feed')renderFeed();else if(KIND==='winner')renderWinner()}
    if(KIND==='feed')setInterval(()=>{if(data)renderFeed()},100);
    if(KIND==='winner')setInterval(()=>{if(data)renderWinner()},250);
    if(KIND==='map')requestAnimationFrame(animateMap);
    poll();
    </script></body></html>
    """;

    /// <summary>Registra la página de cada vista y el estado vivo de la batalla.</summary>
    public static void Map(IEndpointRouteBuilder routes, Func<RobloxBridge?> bridge,
        Func<DateTimeOffset>? clock = null)
    {
        // With no clock given, the current UTC time is used. Passing a clock lets tests fix "now",
        // which drives the 15-second staleness check and every ageMs value in the snapshot.
        var now = clock ?? (() => DateTimeOffset.UtcNow);
        // The page script is the same for every view and branches on the kind written into it. It
        // polls /battle/state every 500 ms, or with ?preview builds sample data every second. A
        // failed or non-OK fetch keeps the last data on screen.
        routes.MapGet("/layers/battle/{kind}", (HttpContext context, string kind) =>
        {
            // The header is set before the kind is checked, so a 404 for an unknown kind also
            // carries no-store.
            NoStore(context);
            // Layers keys are compared with ordinal, case-sensitive equality, so only the five
            // listed keys pass and "Feed" gets a 404. The value written into the script's quoted
            // KIND literal is therefore always one of those five plain words.
            if (!Layers.Any(layer => layer.Key == kind))
                return Results.NotFound();
            // The placeholder appears once, in the KIND constant. From that value the page gets
            // its body class k-<kind> and picks one renderer. In the list view, up to 12 rows are
            // shown; with 13 fighters alive it shows 11 rows plus "+2 luchadores más". The feed
            // view shows at most the last three items whose age, plus the time since the fetch, is
            // under 6 s, and re-checks every 100 ms. The winner alert stays for 10 s after a
            // battle ends.
            return Results.Content(
                BattleLayerHtml.Replace("__KIND__", kind, StringComparison.Ordinal),
                "text/html");
        });

        // El estado vivo de la batalla traducido a los nombres de las vistas (B1.23):
        // los que siguen vivos y, mientras se espera (o el campeón), el podio.
        routes.MapGet("/battle/state", async (HttpContext context) =>
        {
            // no-store keeps browsers and the overlay host from reusing an old snapshot, so this
            // endpoint's own 250 ms cache is the only reuse.
            NoStore(context);
            // A null bridge and an inactive bridge both get {active:false}. Every view treats a
            // missing or false active as a signal to clear what it drew.
            if (bridge() is not { IsActive: true } current)
                return Results.Json(new { active = false });
            // The version is read before the cache check and stored with the entry. When the
            // battle's version changes, the next request rebuilds even if the 250 ms window has
            // not passed.
            var version = current.Battle.Version;
            // TickCount64 counts monotonic milliseconds and ignores wall-clock changes and the
            // injected clock. The reuse window therefore always measures real elapsed time.
            var tick = Environment.TickCount64;
            lock (CacheGate)
            {
                // A hit needs three things: the same bridge object by reference, the same battle
                // version, and fewer than 250 ms since the entry's tick. Example: for an entry
                // stamped at tick 10 000, a request at 10 249 reuses it and one at 10 250
                // rebuilds. The stored text is returned as-is, so no serialization happens on a
                // hit.
                if (_cache is var (bridgeState, stateVersion, reusedAt, reusedJson)
                    && ReferenceEquals(bridgeState, current)
                    && stateVersion == version
                    && tick - reusedAt < SnapshotReuse.TotalMilliseconds)
                    return Results.Content(reusedJson, "application/json");
            }

            // The build happens outside the lock because it awaits photo lookups. Two requests
            // that miss at the same moment each build their own snapshot, and whichever stores
            // last becomes the cached entry. RequestAborted is passed so photo lookups stop when
            // the client disconnects.
            var json = JsonSerializer.Serialize(
                await SnapshotAsync(current, now(), context.RequestAborted),
                JsonSerializerOptions.Web);
            // The tick stored is the one taken before the build, so the window counts from when
            // the build started. If a build takes 100 ms, its entry can be reused for only about
            // 150 ms more.
            lock (CacheGate)
                _cache = (current, version, tick, json);
            // Fresh results go out as pre-serialized text, like cache hits, so both paths send the
            // same bytes with the same content type.
            return Results.Content(json, "application/json");
        });
    }

    /// <summary>El estado vivo traducido a los nombres que leen las vistas.</summary>
    public static async Task<object> SnapshotAsync(
        RobloxBridge bridge,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // The bridge hands back the last received state as a nullable JsonElement together with
        // the time it arrived.
        var (state, receivedAt) = bridge.LatestBattleState;
        // The state counts as live only if it is a JSON object and arrived less than 15 s before
        // now. Example: state received 14.9 s ago is live, and state received exactly 15 s ago is
        // not. When it is not live, all battle fields below become null or empty.
        var live = state is { ValueKind: JsonValueKind.Object } && now - receivedAt < StaleState;
        // ageMs is reported even when the state is stale, so a view can see how old it is. It is 0
        // when no state was ever received. It is clamped at 0 when receivedAt is later than now,
        // for example with an injected clock.
        var ageMs = state is null ? 0d : Math.Max(0d, (now - receivedAt).TotalMilliseconds);
        // When not live this is a default JsonElement, and every read from it below is guarded by
        // live.
        var battle = live ? state!.Value : default;
        // Fighters and podium fall back to empty arrays, so the views get empty lists instead of
        // nulls.
        var fighters = live ? Objects(battle, "fighters") : [];
        var podium = live ? Objects(battle, "winners") : [];
        // The first five entries are taken in the order BattleWins returns them. They are not
        // sorted here, and the wins view numbers them in that order.
        var wins = bridge.BattleWins().Take(5).ToArray();
        // The feed view itself further filters these items to recent ones and shows at most three.
        var feed = bridge.Battle.Feed(8);
        // LastWinners can be null. In that case the snapshot's lastWinners is null and the winner
        // alert stays empty.
        var lastWinners = bridge.Battle.LastWinners;
        // The set removes duplicates, so a user who appears as fighter, feed actor and wins entry
        // has their photo fetched only once. It also keeps the later ToDictionary free of
        // duplicate keys.
        var ids = new HashSet<long>();
        // Fighters and podium entries give their id through the roblox_user_id property. Entries
        // without a readable id are skipped here and later get a null photo.
        foreach (var item in fighters.Concat(podium))
        {
            // The same id reader is used again when each fighter and winner is projected, so the
            // ids collected here match the ones looked up later.
            if (RobloxRaceBoard.UserId(item, "roblox_user_id") is { } id)
                ids.Add(id);
        }
        // Wins entries carry a non-nullable UserId, so each one is added directly.
        foreach (var win in wins)
            ids.Add(win.UserId);
        // Feed actors and targets have nullable ids, and only present ones are collected.
        foreach (var item in feed)
        {
            // The actor's id is collected whether or not the actor has a name.
            if (item.Actor.UserId is { } actor)
                ids.Add(actor);
            // Every target is collected, although the feed view shows only the first target of a
            // KO.
            foreach (var target in item.Targets)
            {
                if (target.UserId is { } id)
                    ids.Add(id);
            }
        }
        // A null LastWinners becomes an empty sequence, so the loop simply does nothing.
        foreach (var winner in lastWinners?.Winners ?? [])
        {
            // Winner ids are nullable, and winners without one are shown without a photo.
            if (winner.UserId is { } id)
                ids.Add(id);
        }
        // All lookups run at once through Task.WhenAll, so the snapshot waits only for the slowest
        // one. Each result keeps its id, and the dictionary maps the id to a URL that may be null.
        var photos = (await Task.WhenAll(ids.Select(async id =>
            (Id: id, Url: await RobloxRaceLayerEndpoints.PhotoAsync(bridge, id, cancellationToken)))))
            .ToDictionary(item => item.Id, item => item.Url);
        // Returns null for a null id or an id with no entry. The views then draw a colored circle
        // with the name's first letter instead of a photo.
        string? PhotoOf(long? id) => id is { } key && photos.TryGetValue(key, out var url) ? url : null;
        // Actor and target names are passed through unchanged, with no fallback. The feed view's
        // KO banner switches to the "queda fuera" wording when the actor name is empty, so a
        // substitute name here would change that text.
        object? PersonOf(RobloxRaceFeedPerson person) => new { person.Name, Photo = PhotoOf(person.UserId) };
        // Serialized with the web defaults, so names become camelCase. TimeLeft, MaxHealth, AgeMs
        // and LastWinners become timeLeft, maxHealth, ageMs and lastWinners, the names the script
        // reads. Arena is the half-size the minimap scales to: with 84, each unit is (1000−80)/168
        // ≈ 5.48 SVG units, x = 0 lands at 500, and the grid has round(168/12) = 14 cells per
        // side.
        return new
        {
            Active = true,
            bridge.Hub.Health().Connected,
            Live = live,
            AgeMs = ageMs,
            Battle = live ? Number(battle, "battle") : null,
            Phase = live ? Text(battle, "phase") : null,
            Countdown = live ? Number(battle, "countdown") : null,
            TimeLeft = live ? Number(battle, "time_left") : null,
            Alive = live ? Number(battle, "alive") : null,
            Waiting = live ? Number(battle, "waiting") : null,
            Arena = live ? Number(battle, "arena") : null,
            Fighters = fighters.Select(fighter =>
            {
                // The id is written as an invariant-culture string, and so is Rival. The script
                // keys rows and minimap dots by this string and builds each fight line's key by
                // comparing the two ids as strings, so both must use the same format.
                var id = RobloxRaceBoard.UserId(fighter, "roblox_user_id");
                // Each field is null when the property is missing or has the wrong JSON type,
                // except Alive, which is false, and Name, which falls back to "Invitado". The list
                // and minimap sort fighters by place and treat a missing place as 99.
                return new
                {
                    Id = id?.ToString(CultureInfo.InvariantCulture),
                    Name = Name(fighter),
                    Photo = PhotoOf(id),
                    Place = Number(fighter, "place"),
                    Alive = Flag(fighter, "alive"),
                    Health = Number(fighter, "health"),
                    MaxHealth = Number(fighter, "max_health"),
                    Weapon = Text(fighter, "weapon"),
                    X = Number(fighter, "x"),
                    Z = Number(fighter, "z"),
                    Rival = RobloxRaceBoard.UserId(fighter, "rival")?.ToString(CultureInfo.InvariantCulture),
                    Color = Text(fighter, "color"),
                };
            }).ToArray(),
            Winners = podium.Select(winner => new
            {
                Place = Number(winner, "place"),
                Name = Name(winner),
                Photo = PhotoOf(RobloxRaceBoard.UserId(winner, "roblox_user_id")),
            }).ToArray(),
            Wins = wins.Select(item => new
            {
                item.Name,
                Photo = PhotoOf(item.UserId),
                item.Wins,
            }).ToArray(),
            Feed = feed.Select(item => new
            {
                item.Id,
                item.Kind,
                AgeMs = Math.Max(0d, (now - item.At).TotalMilliseconds),
                Actor = PersonOf(item.Actor),
                Targets = item.Targets.Select(PersonOf).ToArray(),
                item.Count,
                item.Life,
            }).ToArray(),
            LastWinners = lastWinners is null ? null : new
            {
                Battle = lastWinners.Battle,
                AgeMs = Math.Max(0d, (now - lastWinners.At).TotalMilliseconds),
                Winners = lastWinners.Winners.Select(winner => new
                {
                    winner.Place,
                    Name = string.IsNullOrWhiteSpace(winner.Name) ? "Invitado" : winner.Name,
                    Photo = PhotoOf(winner.UserId),
                    winner.Health,
                }).ToArray(),
            },
        };
    }

    /// <summary>Los elementos de tipo objeto de una propiedad que es un arreglo.</summary>
    private static JsonElement[] Objects(JsonElement item, string property)
    {
        // A missing property or a value that is not an array both give an empty array, never an
        // error.
        if (!item.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.Array)
            return [];
        // Only object entries are kept, so [{…}, 3, null] yields one element. Every later reader
        // can then call TryGetProperty safely on each item.
        return value.EnumerateArray().Where(entry => entry.ValueKind == JsonValueKind.Object).ToArray();
    }

    /// <summary>
    /// The fallback name used for fighters and podium entries.
    /// </summary>
    private static string Name(JsonElement item)
    {
        // Reads roblox_name only when it is a JSON string; any other type counts as missing.
        var value = Text(item, "roblox_name");
        // Only a missing or empty name becomes "Invitado". A name of only spaces passes through
        // here, while the LastWinners projection also replaces names that are only whitespace.
        return value is { Length: > 0 } ? value : "Invitado";
    }

    /// <summary>
    /// Only a JSON string is returned. A number or boolean gives null and is not converted to text.
    /// </summary>
    private static string? Text(JsonElement item, string property)
        => item.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only a JSON number that can be read as a double is returned, so the string "5" gives null.
    /// Integers such as place and health also come out as doubles.
    /// </summary>
    private static double? Number(JsonElement item, string property)
        => item.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetDouble(out var number)
                ? number
                : null;

    /// <summary>
    /// True only for a JSON true. The string "true", the number 1, null and a missing property all
    /// give false, so a fighter without the alive flag is counted as eliminated.
    /// </summary>
    private static bool Flag(JsonElement item, string property)
        => item.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>Pide que la respuesta no se guarde en caché.</summary>
    private static void NoStore(HttpContext context)
    {
        // Both routes call this first, so page responses and state responses carry the same
        // no-store header.
        context.Response.Headers.CacheControl = "no-store";
    }
}
