/*
 * Runs the tutorial as an index into a fixed array of steps, each with a predicate over a shared
 * Ctx that the game fills in. Update moves the index past every step whose predicate holds, while
 * Start, Restart and Finish set it directly. The index is -1 before starting and Steps.Length once
 * finished.
 */
using System;

// Обучение: набор условий и конечный автомат.
// Шаг показывается, пока его условие не выполнено.
public class Tutorial
{
    // Ступень парусов «свёрнуты».
    public const int Furled = 1;

    public bool Running => step >= 0 && step < Steps.Length;
    public int Number => step + 1;
    public int Total => Steps.Length;
    public Step Current => Running ? Steps[step] : null;

    public readonly Ctx ctx = new Ctx();

    public void Start()
    {
        // Only leaves the not-started state, so a repeated call mid-tutorial keeps progress.
        if (step < 0) step = 0;
    }

    public void Restart()
    {
        // Clears the event flags but leaves sail, speed, rudder and dockedAt alone, so steps based
        // on those may pass on the next Update if the values still qualify.
        ctx.firedVolley = ctx.firedPort = ctx.firedStarboard = false;
        ctx.sank = ctx.bought = ctx.sold = false;
        ctx.waypoint = false;
        step = 0;
    }

    public bool Finish()
    {
        // Reports whether the tutorial had been started, including when it had already finished.
        bool was = step >= 0;
        step = Steps.Length;
        return was;
    }

    // Возвращает true, если пройдены все шаги.
    public bool Update()
    {
        // Gives false before Start and after completion, so true comes only from the call that
        // passes the last step; several satisfied steps in a row are skipped in that single call.
        if (!Running) return false;

        // Раз шаг выполнен, следующий можно проверить в тот же кадр.
        while (Running && Steps[step].done(ctx)) step++;
        return step >= Steps.Length;
    }

    public void NoteVolley(int side)
    {
        ctx.firedVolley = true;
        // A negative side marks port and a positive one starboard; zero records only that some
        // volley was fired.
        if (side < 0) ctx.firedPort = true; else if (side > 0) ctx.firedStarboard = true;
    }

    public class Ctx
    {
        public int sail;
        public float speed;
        public float rudder;
        public bool waypoint;

        // Залп: был ли вообще и с какого борта.
        public bool firedVolley, firedPort, firedStarboard;
        public bool sank;
        public bool bought, sold;
        /// <summary>
        /// -1 means not docked; the mooring step accepts any value of zero or more.
        /// </summary>
        public int dockedAt = -1;
    }

    public class Step
    {
        public string text;          // что сделать
        public string hint;
        public Func<Ctx, bool> done;
    }

    int step = -1;

    public static readonly Step[] Steps = new[]
    {
        new Step { text = "Поднимите паруса", hint = "Стрелка вверх. Каждое нажатие — на ступень выше",
            done = c => c.sail > Furled },
        new Step { text = "Поверните штурвал", hint = "Удерживайте ◀ или ▶. Помните: без хода парусник не разворачивается",
            done = c => Math.Abs(c.speed) > 12 && c.rudder != 0 },
        new Step { text = "Проложите курс к гавани", hint = "Откройте карту (K) и нажмите «Идти» напротив порта. Корабль дойдёт сам и остановится",
            done = c => c.waypoint },
        new Step { text = "Найдите противника и подставьте ему БОРТ", hint = "Пушки стоят по бортам. Зелёные секторы вокруг вас — зоны обстрела",
            done = c => c.firedVolley },
        new Step { text = "Разверните корабль и ударьте ВТОРЫМ бортом", hint = "Борта заряжаются по отдельности: пока один перезаряжается, разворачивайтесь и бейте другим",
            done = c => c.firedPort && c.firedStarboard },
        new Step { text = "Потопите его", hint = "Держитесь бортом к цели и не подставляйте нос — по нему попадают все",
            done = c => c.sank },
        new Step { text = "Вернитесь в порт и пришвартуйтесь", hint = "Подойдите к гавани и СБРОСЬТЕ ХОД — на полном ходу не пришвартоваться",
            done = c => c.dockedAt >= 0 },
        new Step { text = "Купите товар, который порт производит", hint = "Зелёная подпись «производит» — здесь дёшево. Ищите порт, который его требует",
            done = c => c.bought },
        new Step { text = "Продайте груз в другом порту", hint = "Цена зависит от запаса: продадите много — цена просядет",
            done = c => c.sold },
    };
}
