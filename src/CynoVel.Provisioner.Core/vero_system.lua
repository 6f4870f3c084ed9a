-- Coletor "Vero_System" do Data to Server: uso de CPU e de memória do roteador (Lua 5.1).
-- Lê /proc/stat e /proc/meminfo a cada chamada de get_data(); a CPU é medida desde a leitura
-- anterior (na primeira, desde o boot). Rodado como trecho, devolve a leitura.

local last_busy, last_total = 0, 0

local function read_cpu()
    local f = io.open("/proc/stat", "r")
    if not f then return nil end
    local line = f:read("*l")
    f:close()
    local total, idle, i = 0, 0, 0
    for n in line:gmatch("%d+") do
        i = i + 1
        total = total + tonumber(n)
        if i == 4 or i == 5 then idle = idle + tonumber(n) end -- idle e iowait
    end
    local busy = total - idle
    local d_total, d_busy = total - last_total, busy - last_busy
    last_busy, last_total = busy, total
    if d_total <= 0 then return 0 end
    return math.floor(d_busy * 1000 / d_total + 0.5) / 10
end

local function read_memory()
    local mem = {}
    for line in io.lines("/proc/meminfo") do
        local key, value = line:match("^(%w+):%s+(%d+)")
        if key then mem[key] = tonumber(value) end
    end
    local total = mem.MemTotal or 0
    local free = mem.MemAvailable or ((mem.MemFree or 0) + (mem.Buffers or 0) + (mem.Cached or 0))
    return total, free
end

function get_data()
    local total, free = read_memory()
    local used_percent = 0
    if total > 0 then used_percent = math.floor((total - free) * 1000 / total + 0.5) / 10 end
    return {
        cpu_usage = read_cpu(),
        mem_total_kb = total,
        mem_free_kb = free,
        mem_used_percent = used_percent
    }
end

return get_data()
