/* Stand-in for AutoCAD's accore.dll: ads_queueexpr hands each expression on to the command queue
   of the host stand-in, which registers it with acc_setsink. */
static int (*sink)(const char *expr);

void acc_setsink(int (*queue)(const char *expr))
{
    sink = queue;
}

int ads_queueexpr(const char *expr)
{
    return sink ? sink(expr) : -1;
}
