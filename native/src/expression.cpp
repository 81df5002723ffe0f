// ObsariaRuntime: Field_FromExpression — a small recursive-descent parser for the expression language
// (numbers, + - * / ^, unary minus, calls, x y z PI E TAU, bound variables, `let NAME = ... in ...` with
// vec3 values, .x .y .z). It builds an immutable tree, so evaluation is thread-safe.
#include "runtime.h"

#include <cctype>
#include <charconv>
#include <cstring>
#include <stdexcept>
#include <string>

using namespace obs;

namespace {

enum Op {
    Num, Px, Py, Pz, Var, FieldVar, Slot, Let,
    Add, Sub, Mul, Div, Pow, Neg,
    Call1, Call2, Call3,
    Vec, VAdd, VSub, VNeg, VScale, VDivS, VDot, VCross, VLength, VNormalize, Comp
};

enum Fn {
    Sin, Cos, Tan, Asin, Acos, Atan, Sinh, Cosh, Tanh, Exp, Log, Log2, Log10, Sqrt, Abs, Sign, Floor, Ceil, Fract,
    Atan2, PowF, Mod, Min, Max, Clamp, Mix, Smoothstep
};

struct Ex {
    Op op;
    bool vec = false;
    float c = 0;      // Num, Var
    int k = 0;        // Slot index, Fn, component
    NodeP field;      // FieldVar
    std::vector<std::unique_ptr<Ex>> a;
};
using ExP = std::unique_ptr<Ex>;

struct Ctx {
    V3 p;
    V3* slots;
};

V3 evalV(const Ex& e, Ctx& c);

float evalS(const Ex& e, Ctx& c) {
    switch (e.op) {
        case Num: case Var: return e.c;
        case Px: return c.p.x;
        case Py: return c.p.y;
        case Pz: return c.p.z;
        case FieldVar: return e.field->eval(c.p);
        case Slot: return c.slots[e.k].x;
        case Let:
            c.slots[e.k] = e.a[0]->vec ? evalV(*e.a[0], c) : V3{evalS(*e.a[0], c), 0, 0};
            return evalS(*e.a[1], c);
        case Add: return evalS(*e.a[0], c) + evalS(*e.a[1], c);
        case Sub: return evalS(*e.a[0], c) - evalS(*e.a[1], c);
        case Mul: return evalS(*e.a[0], c) * evalS(*e.a[1], c);
        case Div: return evalS(*e.a[0], c) / evalS(*e.a[1], c);
        case Pow: return std::pow(evalS(*e.a[0], c), evalS(*e.a[1], c));
        case Neg: return -evalS(*e.a[0], c);
        case Call1: {
            float u = evalS(*e.a[0], c);
            switch (Fn(e.k)) {
                case Sin: return std::sin(u);
                case Cos: return std::cos(u);
                case Tan: return std::tan(u);
                case Asin: return std::asin(u);
                case Acos: return std::acos(u);
                case Atan: return std::atan(u);
                case Sinh: return std::sinh(u);
                case Cosh: return std::cosh(u);
                case Tanh: return std::tanh(u);
                case Exp: return std::exp(u);
                case Log: return std::log(u);
                case Log2: return std::log2(u);
                case Log10: return std::log10(u);
                case Sqrt: return std::sqrt(u);
                case Abs: return std::fabs(u);
                case Sign: return float((u > 0) - (u < 0));
                case Floor: return std::floor(u);
                case Ceil: return std::ceil(u);
                case Fract: return u - std::floor(u);
                default: return 0;
            }
        }
        case Call2: {
            float u = evalS(*e.a[0], c), v = evalS(*e.a[1], c);
            switch (Fn(e.k)) {
                case Atan2: return std::atan2(u, v);
                case PowF: return std::pow(u, v);
                case Mod: return u - v * std::floor(u / v);
                case Min: return std::min(u, v);
                case Max: return std::max(u, v);
                default: return 0;
            }
        }
        case Call3: {
            float u = evalS(*e.a[0], c), v = evalS(*e.a[1], c), w = evalS(*e.a[2], c);
            switch (Fn(e.k)) {
                case Clamp: return std::min(std::max(u, v), w);
                case Mix: return u + (v - u) * w;
                case Smoothstep: {
                    float t = std::min(std::max((w - u) / (v - u), 0.0f), 1.0f);
                    return t * t * (3 - 2 * t);
                }
                default: return 0;
            }
        }
        case VDot: return dot(evalV(*e.a[0], c), evalV(*e.a[1], c));
        case VLength: return length(evalV(*e.a[0], c));
        case Comp: {
            V3 v = evalV(*e.a[0], c);
            return e.k == 0 ? v.x : e.k == 1 ? v.y : v.z;
        }
        default: return 0;
    }
}

V3 evalV(const Ex& e, Ctx& c) {
    switch (e.op) {
        case Slot: return c.slots[e.k];
        case Let:
            c.slots[e.k] = e.a[0]->vec ? evalV(*e.a[0], c) : V3{evalS(*e.a[0], c), 0, 0};
            return evalV(*e.a[1], c);
        case Vec: return {evalS(*e.a[0], c), evalS(*e.a[1], c), evalS(*e.a[2], c)};
        case VAdd: return evalV(*e.a[0], c) + evalV(*e.a[1], c);
        case VSub: return evalV(*e.a[0], c) - evalV(*e.a[1], c);
        case VNeg: return evalV(*e.a[0], c) * -1.0f;
        case VScale: return evalV(*e.a[1], c) * evalS(*e.a[0], c);
        case VDivS: return evalV(*e.a[0], c) * (1.0f / evalS(*e.a[1], c));
        case VCross: return cross(evalV(*e.a[0], c), evalV(*e.a[1], c));
        case VNormalize: {
            V3 v = evalV(*e.a[0], c);
            return v * (1.0f / length(v));
        }
        default: return {0, 0, 0};
    }
}

struct ExprNode : Node {
    ExP root;
    int slots;
    ExprNode(ExP r, int s) : root(std::move(r)), slots(s) {}
    float eval(V3 p) const override {
        V3 buf[16];
        std::vector<V3> heap;
        V3* s = buf;
        if (slots > 16) {
            heap.resize(slots);
            s = heap.data();
        }
        Ctx c{p, s};
        return evalS(*root, c);
    }
};

struct ParseError : std::runtime_error {
    using std::runtime_error::runtime_error;
};

struct Binding {
    std::string name;
    float value;
    NodeP field;
};

struct FnInfo {
    const char* name;
    int arity;
    int fn;  // Fn, or -1 for the vector functions
};
const FnInfo kFunctions[] = {
    {"sin", 1, Sin}, {"cos", 1, Cos}, {"tan", 1, Tan}, {"asin", 1, Asin}, {"acos", 1, Acos}, {"atan", 1, Atan},
    {"sinh", 1, Sinh}, {"cosh", 1, Cosh}, {"tanh", 1, Tanh}, {"exp", 1, Exp}, {"log", 1, Log}, {"log2", 1, Log2},
    {"log10", 1, Log10}, {"sqrt", 1, Sqrt}, {"abs", 1, Abs}, {"sign", 1, Sign}, {"floor", 1, Floor},
    {"ceil", 1, Ceil}, {"fract", 1, Fract}, {"atan2", 2, Atan2}, {"pow", 2, PowF}, {"mod", 2, Mod},
    {"min", 2, Min}, {"max", 2, Max}, {"clamp", 3, Clamp}, {"mix", 3, Mix}, {"smoothstep", 3, Smoothstep},
    {"vec3", 3, -1}, {"length", 1, -1}, {"dot", 2, -1}, {"cross", 2, -1}, {"normalize", 1, -1},
};

class Parser {
public:
    Parser(const char* text, const std::vector<Binding>& vars) : s_(text), vars_(vars) {}

    ExP parse() {
        ExP e = expr();
        skip();
        if (s_[pos_]) fail(std::string("unexpected '") + s_[pos_] + "'", pos_);
        if (e->vec) fail("the expression gives a vector, not a number", 0);
        return e;
    }
    int slots() const { return nslots_; }

private:
    const char* s_;
    size_t pos_ = 0;
    const std::vector<Binding>& vars_;
    std::vector<std::pair<std::string, int>> scope_;  // let names in scope -> slot
    int nslots_ = 0;

    // 1-based column in characters (UTF-8 continuation bytes are not counted).
    [[noreturn]] void fail(const std::string& what, size_t at) const {
        size_t col = 1;
        for (size_t i = 0; i < at && s_[i]; ++i)
            if ((static_cast<unsigned char>(s_[i]) & 0xC0) != 0x80) ++col;
        throw ParseError(what + " at column " + std::to_string(col));
    }

    void skip() {
        while (s_[pos_] == ' ' || s_[pos_] == '\t' || s_[pos_] == '\n' || s_[pos_] == '\r') ++pos_;
    }
    static bool identStart(char ch) { return std::isalpha(static_cast<unsigned char>(ch)) || ch == '_'; }
    static bool identChar(char ch) { return std::isalnum(static_cast<unsigned char>(ch)) || ch == '_'; }

    bool peek(char ch) {
        skip();
        return s_[pos_] == ch;
    }
    void expect(char ch) {
        skip();
        if (s_[pos_] != ch) {
            if (!s_[pos_]) fail(std::string("expected '") + ch + "' but the expression ends", pos_);
            fail(std::string("expected '") + ch + "' but found '" + s_[pos_] + "'", pos_);
        }
        ++pos_;
    }
    // The identifier at the cursor (empty when none), without consuming it.
    std::string peekIdent() {
        skip();
        size_t e = pos_;
        if (!identStart(s_[e])) return {};
        while (identChar(s_[e])) ++e;
        return std::string(s_ + pos_, e - pos_);
    }
    std::string ident() {
        std::string id = peekIdent();
        pos_ += id.size();
        return id;
    }

    static ExP make(Op op, bool vec, std::vector<ExP> args = {}) {
        auto e = std::make_unique<Ex>();
        e->op = op;
        e->vec = vec;
        e->a = std::move(args);
        return e;
    }
    static std::vector<ExP> two(ExP a, ExP b) {
        std::vector<ExP> v;
        v.push_back(std::move(a));
        v.push_back(std::move(b));
        return v;
    }

    ExP expr() {
        if (peekIdent() == "let") {
            ident();
            size_t at = (skip(), pos_);
            std::string name = ident();
            if (name.empty()) fail("expected a name after 'let'", at);
            if (name == "x" || name == "y" || name == "z" || name == "PI" || name == "E" || name == "TAU" ||
                name == "let" || name == "in")
                fail("'" + name + "' is reserved", at);
            expect('=');
            ExP value = expr();
            size_t inAt = (skip(), pos_);
            if (ident() != "in") fail("expected 'in'", inAt);
            int slot = nslots_++;
            noteSlot(slot, value->vec);
            scope_.push_back({name, slot});
            ExP body = expr();
            scope_.pop_back();
            bool vec = body->vec;
            ExP e = make(Let, vec, two(std::move(value), std::move(body)));
            e->k = slot;
            return e;
        }
        return additive();
    }

    ExP additive() {
        ExP l = term();
        for (;;) {
            skip();
            char ch = s_[pos_];
            if (ch != '+' && ch != '-') return l;
            size_t at = pos_++;
            ExP r = term();
            if (l->vec != r->vec) fail(std::string("cannot ") + (ch == '+' ? "add" : "subtract") + " a number and a vector", at);
            Op op = l->vec ? (ch == '+' ? VAdd : VSub) : (ch == '+' ? Add : Sub);
            bool vec = l->vec;
            l = make(op, vec, two(std::move(l), std::move(r)));
        }
    }

    ExP term() {
        ExP l = unary();
        for (;;) {
            skip();
            char ch = s_[pos_];
            if (ch != '*' && ch != '/') return l;
            size_t at = pos_++;
            ExP r = unary();
            if (ch == '*') {
                if (l->vec && r->vec) fail("cannot multiply two vectors (use dot or cross)", at);
                if (l->vec) std::swap(l, r);
                bool vec = r->vec;
                l = make(vec ? VScale : Mul, vec, two(std::move(l), std::move(r)));
            } else {
                if (r->vec) fail("cannot divide by a vector", at);
                bool vec = l->vec;
                l = make(vec ? VDivS : Div, vec, two(std::move(l), std::move(r)));
            }
        }
    }

    ExP unary() {
        skip();
        if (s_[pos_] == '-') {
            ++pos_;
            ExP e = unary();
            bool vec = e->vec;
            std::vector<ExP> v;
            v.push_back(std::move(e));
            return make(vec ? VNeg : Neg, vec, std::move(v));
        }
        if (s_[pos_] == '+') {
            ++pos_;
            return unary();
        }
        return power();
    }

    // Right-associative: 2^3^2 = 2^9; the exponent may carry a sign (2^-1).
    ExP power() {
        ExP b = postfix();
        skip();
        if (s_[pos_] != '^') return b;
        size_t at = pos_++;
        ExP e = unary();
        if (b->vec || e->vec) fail("'^' needs numbers, not vectors", at);
        return make(Pow, false, two(std::move(b), std::move(e)));
    }

    ExP postfix() {
        ExP e = primary();
        while (peek('.')) {
            size_t at = pos_++;
            std::string c = ident();
            if (c != "x" && c != "y" && c != "z") fail("expected .x, .y or .z", at);
            if (!e->vec) fail("'." + c + "' needs a vector", at);
            std::vector<ExP> v;
            v.push_back(std::move(e));
            e = make(Comp, false, std::move(v));
            e->k = c[0] - 'x';
        }
        return e;
    }

    ExP number() {
        const char* start = s_ + pos_;
        const char* p = start;
        while (std::isdigit(static_cast<unsigned char>(*p))) ++p;
        if (*p == '.') {
            ++p;
            while (std::isdigit(static_cast<unsigned char>(*p))) ++p;
        }
        if (p == start + 1 && *start == '.') fail("unexpected '.'", pos_);
        if (*p == 'e' || *p == 'E') {
            const char* q = p + 1;
            if (*q == '+' || *q == '-') ++q;
            if (std::isdigit(static_cast<unsigned char>(*q))) {
                p = q;
                while (std::isdigit(static_cast<unsigned char>(*p))) ++p;
            }
        }
        ExP e = make(Num, false);
        if (std::from_chars(start, p, e->c).ec != std::errc())  // locale-independent
            fail("number out of range", pos_);
        pos_ += p - start;
        if (identStart(*p)) fail(std::string("unexpected '") + *p + "'", pos_);
        return e;
    }

    ExP primary() {
        skip();
        char ch = s_[pos_];
        size_t at = pos_;
        if (!ch) fail("unexpected end of expression", pos_);
        if (std::isdigit(static_cast<unsigned char>(ch)) || ch == '.') return number();
        if (ch == '(') {
            ++pos_;
            ExP e = expr();
            expect(')');
            return e;
        }
        if (!identStart(ch)) fail(std::string("unexpected '") + ch + "'", at);
        std::string id = ident();
        if (peek('(')) return call(id, at);
        return variable(id, at);
    }

    ExP variable(const std::string& id, size_t at) {
        if (id == "x") return make(Px, false);
        if (id == "y") return make(Py, false);
        if (id == "z") return make(Pz, false);
        if (id == "PI" || id == "E" || id == "TAU") {
            ExP e = make(Num, false);
            e->c = id == "PI" ? 3.14159265358979f : id == "E" ? 2.71828182845905f : 6.28318530717959f;
            return e;
        }
        for (auto it = scope_.rbegin(); it != scope_.rend(); ++it)
            if (it->first == id) {
                // The slot holds whatever the let bound; its type is that of the bound value.
                ExP e = make(Slot, slotIsVec(it->second));
                e->k = it->second;
                return e;
            }
        for (const Binding& b : vars_)
            if (b.name == id) {
                if (b.field) {
                    ExP e = make(FieldVar, false);
                    e->field = b.field;
                    return e;
                }
                if (std::isnan(b.value)) fail("variable '" + id + "' has no value", at);
                ExP e = make(Var, false);
                e->c = b.value;
                return e;
            }
        if (id == "let" || id == "in") fail("unexpected '" + id + "'", at);
        fail("unknown identifier '" + id + "'", at);
    }

    std::vector<char> slotVec_;
    bool slotIsVec(int slot) const { return slot < int(slotVec_.size()) && slotVec_[slot]; }

    ExP call(const std::string& id, size_t at) {
        const FnInfo* fi = nullptr;
        for (const FnInfo& f : kFunctions)
            if (id == f.name) fi = &f;
        if (!fi) fail("unknown function '" + id + "'", at);
        expect('(');
        std::vector<ExP> args;
        std::vector<size_t> argAt;
        if (!peek(')')) {
            for (;;) {
                argAt.push_back((skip(), pos_));
                args.push_back(expr());
                if (!peek(',')) break;
                ++pos_;
            }
        }
        expect(')');
        if (int(args.size()) != fi->arity)
            fail("'" + id + "' takes " + std::to_string(fi->arity) + " argument" + (fi->arity == 1 ? "" : "s") +
                     ", not " + std::to_string(args.size()),
                 at);
        bool vectorArgs = id == "length" || id == "dot" || id == "cross" || id == "normalize";
        for (size_t i = 0; i < args.size(); ++i)
            if (args[i]->vec != vectorArgs)
                fail("'" + id + "' needs " + (vectorArgs ? "a vector" : "a number") + " here", argAt[i]);
        if (fi->fn >= 0) {
            ExP e = make(fi->arity == 1 ? Call1 : fi->arity == 2 ? Call2 : Call3, false, std::move(args));
            e->k = fi->fn;
            return e;
        }
        if (id == "vec3") return make(Vec, true, std::move(args));
        if (id == "length") return make(VLength, false, std::move(args));
        if (id == "dot") return make(VDot, false, std::move(args));
        if (id == "cross") return make(VCross, true, std::move(args));
        return make(VNormalize, true, std::move(args));
    }

    // Records the type of a let slot once its value has been parsed (see expr()).
    void noteSlot(int slot, bool vec) {
        if (int(slotVec_.size()) <= slot) slotVec_.resize(slot + 1, 0);
        slotVec_[slot] = vec;
    }
};

void writeError(char* err, size_t cap, const std::string& msg) {
    if (!err || cap == 0) return;
    size_t n = std::min(msg.size(), cap - 1);
    std::memcpy(err, msg.data(), n);
    err[n] = 0;
}

}  // namespace

OBS_EXPORT void* Field_FromExpression(const char* equation, const char* const* names, const float* values,
                                      void* const* fields, size_t count, char* err, size_t cap) {
    try {
        if (err && cap) err[0] = 0;
        if (!equation) {
            writeError(err, cap, "no expression");
            return nullptr;
        }
        std::vector<Binding> vars;
        for (size_t i = 0; i < count; ++i) {
            Binding b{names && names[i] ? names[i] : "", values ? values[i] : std::nanf(""), nullptr};
            if (fields && fields[i]) b.field = *node(fields[i]);
            vars.push_back(std::move(b));
        }
        Parser p(equation, vars);
        ExP root = p.parse();
        return wrap(std::make_shared<ExprNode>(std::move(root), p.slots()));
    } catch (const std::exception& e) {
        writeError(err, cap, e.what());
    } catch (...) {
        writeError(err, cap, "the expression could not be read");
    }
    return nullptr;
}
